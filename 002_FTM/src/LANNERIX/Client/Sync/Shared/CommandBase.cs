/*
 * Defines the shared base for all sync commands and a small record pairing a sync connection ID
 * with one command. The base converts a command to and from XML by handing a serializer factory to
 * Utilities.Serialize and Utilities.Deserialize. The serializer is told about derived types of
 * CommandBase, RecurrenceBase and CommandParameterBase. That lets a command whose properties are
 * typed as those bases, such as a task's recurrence or a parameter list, be written and read with
 * its concrete types.
 */
using System;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	public class CommandEntryInfo
	{

		#region Properties - Public

		public int SyncConnectionID { get; set; }
		public CommandBase CommandBase { get; set; }

		#endregion Properties - Public
	}

	public abstract class CommandBase
	{

		#region Methods - Static Creator

		private static XmlSerializer CreateSerializer()
		{
			// A new serializer is built on every call. The extra types are what let XmlSerializer
			// write and read a derived type stored in a property declared as one of the three
			// bases.
			return new XmlSerializer(typeof(CommandBase), Utilities.GetSubClassTypes(new[] { typeof(CommandBase), typeof(RecurrenceBase), typeof(CommandParameterBase) }));
		}

		#endregion Methods - Static Creator

		#region Methods - Instance

		#region Methods - Instance - Serialization

		public string Serialize()
		{
			return Utilities.Serialize(CreateSerializer, this);
		}
		public static CommandBase Deserialize(string sSerializedInfo)
		{
			// The `as` cast gives null, not an exception, when the deserialized object is not a
			// CommandBase.
			return Utilities.Deserialize(CreateSerializer, sSerializedInfo) as CommandBase;
		}
		public static CommandBase Deserialize(byte[] rgbSerializedInfo)
		{
			return Utilities.Deserialize(CreateSerializer, rgbSerializedInfo) as CommandBase;
		}

		#endregion Methods - Instance - Serialization

		#region Methods - Static Helpers

		public static string GenerateCode()
		{
			// The "N" format gives 32 hex digits with no hyphens; ToUpper makes the letters
			// capitals.
			return Guid.NewGuid().ToString("N").ToUpper();
		}

		#endregion Methods - Static Helpers

		#endregion Methods - Instance
	}
}
