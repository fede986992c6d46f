/*
 * A Database subclass for OLE DB: each query gets a new OleDbConnection built from
 * ConnectionString and an OleDbDataAdapter.
 */
using System.Data.Common;
using System.Data.OleDb;

namespace LANNERIX.Client.Sync.Data
{
	public class OleDbDatabase : Database
	{
		public OleDbDatabase(string sConnectionString) : base(sConnectionString)
		{
		}

		protected override DbConnection CreateConnection()
		{
			return new OleDbConnection(this.ConnectionString);
		}

		protected override DbDataAdapter CreateAdapter()
		{
			return new OleDbDataAdapter();
		}
	}
}
