/*
 * Describes one SQL statement inside a database command: its access kind, the key its result is
 * stored under, and its text. It is written as XML attributes or protobuf fields 1 to 3. The
 * constructor sets the defaults Read, "TABLE" and empty text, and for XML any attribute missing
 * from the input keeps its default. This type is separate from System.Data.SqlClient.SqlCommand.
 */
using System;
using System.Data.Common;
using System.Xml.Serialization;
using ProtoBuf;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable]
	[ProtoContract]
	public class SqlCommand
	{

		#region Properties - Public - Database

		[XmlAttribute, ProtoMember(1)]
		public SqlAccess SqlAccess { get; set; }
		[XmlAttribute, ProtoMember(2)]
		public string ResultKey { get; set; }
		[XmlAttribute, ProtoMember(3)]
		public string CommandText { get; set; }

		#endregion Properties - Public - Database

		#region Constructors

		public SqlCommand()
		{
			SqlAccess = SqlAccess.Read;
			ResultKey = "TABLE";
			CommandText = string.Empty;
		}

		#endregion Constructors
	}
}
