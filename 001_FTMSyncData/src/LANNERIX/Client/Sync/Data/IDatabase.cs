/*
 * Three calls that run command text against a database: two return rows as a DataTable, one an
 * int.
 */
using System.Collections.Generic;
using System.Data;
using LANNERIX.Client.Sync.Shared;

namespace LANNERIX.Client.Sync.Data
{
	public interface IDatabase
	{
		DataTable ExecuteQuery(string sCommandText);
		DataTable ExecuteParameterizedQuery(string sCommandText, List<CommandParameterBase> lCommandParameter);
		int ExecuteNonQuery(string sCommandText);
	}
}
