// Stand-in for the DataSerializer of the protobuf-net-data package, which no registry here serves.
// It writes the DataSet as XML with its schema instead of the package's protobuf format.
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ProtoBuf.Data
{
    public static class DataSerializer
    {
        public static void Serialize(Stream stream, DataSet dataSet)
        {
            dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Reads a DataSet written by Serialize and names its tables in order from tables.
        /// </summary>
        public static DataSet DeserializeDataSet(Stream stream, IEnumerable<string> tables)
        {
            DataSet dataSet = new DataSet();
            dataSet.ReadXml(stream, XmlReadMode.ReadSchema);
            List<string> tableNames = tables.ToList();
            for (int i = 0; i < tableNames.Count && i < dataSet.Tables.Count; i++)
                dataSet.Tables[i].TableName = tableNames[i];
            return dataSet;
        }
    }
}
