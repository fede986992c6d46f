/*
 * Carries a DataSet across the sync link as protobuf bytes, together with its table names. The
 * public constructor serializes the DataSet with ProtoBuf.Data and records each table name in
 * order. GetDataSet reverses this by giving those names back to the deserializer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ProtoBuf;

namespace LANNERIX.Client.Sync.Shared
{
	[Serializable, ProtoContract]
	public class DataSetWrapper
	{

		#region Properties - Public

		[ProtoMember(1)]
		public List<string> TableNames { get; set; }
		[ProtoMember(2)]
		public byte[] SerializedDataSet { get; set; }

		#endregion Properties - Public

		#region Constructors

		/// <summary>
		/// This parameterless constructor exists for serializers that create the object before
		/// filling in its properties.
		/// </summary>
		private DataSetWrapper()
		{
		}

		public DataSetWrapper(DataSet ds)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ProtoBuf.Data.DataSerializer.Serialize(ms, ds);
				SerializedDataSet = ms.ToArray();
			}
			TableNames = new List<string>();
			foreach (DataTable dt in ds.Tables)
			{
				TableNames.Add(dt.TableName);
			}
		}

		#endregion Constructors

		#region Methods - Protobuf
		public DataSet GetDataSet()
		{
			DataSet ds;
			using (MemoryStream ms = new MemoryStream(SerializedDataSet))
			{
				// TableNames must still be in the order the constructor recorded them, because the
				// names are applied to the tables in the stream in that sequence.
				ds = ProtoBuf.Data.DataSerializer.DeserializeDataSet(ms, TableNames);
			}

			return ds;
		}

		#endregion Methods - Protobuf
	}
}
