/*
 * A single log entry with its type, index, message and time. It can be written as XML attributes
 * or as protobuf fields 1 to 4, and those numbers must stay fixed so existing data still reads
 * correctly.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using ProtoBuf;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable, ProtoContract]
	public class EventEntry
	{
		[XmlAttribute, ProtoMember(1)]
		public EventLogEntryType EntryType { get; set; }
		[XmlAttribute, ProtoMember(2)]
		public int Index { get; set; }
		[XmlAttribute, ProtoMember(3)]
		public string Message { get; set; }
		[XmlAttribute, ProtoMember(4)]
		public DateTime TimeGenerated { get; set; }
	}
}
