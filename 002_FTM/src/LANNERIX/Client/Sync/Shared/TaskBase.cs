/*
 * A named scheduled task that pairs a recurrence with the command to run. It is itself a command,
 * so tasks can be serialized like any other command. Recurrence and Command are declared as base
 * types, so their concrete types serialize only because CommandBase's serializer lists derived
 * types.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable]
	public class TaskBase : CommandBase
	{
		[XmlAttribute]
		public string DisplayName { get; set; }

		[XmlElement]
		public RecurrenceBase Recurrence { get; set; }

		[XmlElement]
		public CommandBase Command { get; set; }
	}
}
