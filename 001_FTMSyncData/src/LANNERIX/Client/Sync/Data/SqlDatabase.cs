/*
 * A Database subclass for SQL Server: each query gets a new SqlConnection built from
 * ConnectionString and a SqlDataAdapter.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace LANNERIX.Client.Sync.Data
{
	public class SqlDatabase : Database
	{
		public SqlDatabase(string sConnectionString) : base(sConnectionString)
		{
		}

		protected override DbConnection CreateConnection()
		{
			return new SqlConnection(this.ConnectionString);
		}

		protected override DbDataAdapter CreateAdapter()
		{
			return new SqlDataAdapter();
		}
	}
}
