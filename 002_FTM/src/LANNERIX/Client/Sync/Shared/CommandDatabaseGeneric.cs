/*
 * Declares database commands that add no members, so each concrete type names the operation while
 * the connection and SQL statements come from CommandDatabase. The log-entries command instead
 * derives straight from CommandBase and carries only an entry count.
 */
using System;
using System.Data.Common;
using System.Xml.Serialization;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable]
	public class CommandGetTableList : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetColumnList : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetTableMetadata : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetTablePreview : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetPrimaryKeyList : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetForeignKeyList : CommandDatabase
	{
	}

	[Serializable]
	public class CommandGetLogEntries : CommandBase
	{
		[XmlAttribute]
		public int EntryCount { get; set; }
	}
}
