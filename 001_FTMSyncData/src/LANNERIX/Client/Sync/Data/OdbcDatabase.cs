/*
 * A Database subclass for ODBC: each query gets a new OdbcConnection built from ConnectionString
 * and an OdbcDataAdapter.
 */
using System.Data.Common;
using System.Data.Odbc;

namespace LANNERIX.Client.Sync.Data
{
	public class OdbcDatabase : Database
	{
		public OdbcDatabase(string sConnectionString) : base(sConnectionString)
		{
		}

		protected override DbConnection CreateConnection()
		{
			return new OdbcConnection(this.ConnectionString);
		}

		protected override DbDataAdapter CreateAdapter()
		{
			return new OdbcDataAdapter();
		}
	}
}
