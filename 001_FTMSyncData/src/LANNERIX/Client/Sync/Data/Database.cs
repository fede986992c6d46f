/*
 * Runs SQL text against a database and returns either a DataTable or an affected-row count.
 * Subclasses supply the provider-specific connection and adapter. Each call opens its own
 * connection from ConnectionString and disposes it before returning, so no connection stays open
 * between calls. GetDatabase picks the subclass from a command's connection type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using LANNERIX.Client.Sync.Shared;

namespace LANNERIX.Client.Sync.Data
{
	public abstract class Database : IDatabase
	{
		protected abstract DbConnection CreateConnection();
		protected abstract DbDataAdapter CreateAdapter();

		public string ConnectionString { get; private set; }

		public Database(string sConnectionString)
		{
			this.ConnectionString = sConnectionString;
		}

		public DataTable ExecuteQuery(string sCommandText)
		{
			var dt = new DataTable();

			using (var cxn = this.CreateConnection())
			{
				using (var cmd = cxn.CreateCommand())
				{
					using (DbDataAdapter da = this.CreateAdapter())
					{
						using (var ds = new DataSet())
						{
							// Set up the adapter and command
							cmd.CommandType = CommandType.Text;
							cmd.CommandText = sCommandText;
							// Each command gets 300 seconds. Fill opens and closes the
							// still-closed connection itself.
							cmd.CommandTimeout = 300;
							da.SelectCommand = cmd;

							// Execute the command
							da.Fill(ds);

							// Pull out the result
							if (ds.Tables.Count > 0)
							{
								// Detaches the first table from the DataSet that is about to be
								// disposed. With no result table, the empty DataTable created
								// above is returned.
								dt = ds.Tables[0];
								ds.Tables.RemoveAt(0);
							}
						}
					}
				}
			}
			return dt;
		}

		public DataTable ExecuteParameterizedQuery(string sCommandText, List<CommandParameterBase> lCommandParameter)
		{
			var dt = new DataTable();
			var dtMaxEnd = DateTime.Now.AddMinutes(5.0);

			using (var cxn = this.CreateConnection())
			{
				using (var da = this.CreateAdapter())
				{
					using (var ds = new DataSet())
					{

						bool fFirst = true;
						foreach (var cp in lCommandParameter)
						{
							// The deadline is checked only before each parameter set, so a command
							// already started can run past it by up to its own timeout. An empty
							// list returns an empty table.
							if (DateTime.Now > dtMaxEnd) // Limit queries to 5 minutes for large updates
								break;

							// Set up the basics
							using (var cmd = cxn.CreateCommand())
							{
								cmd.CommandType = CommandType.Text;
								cmd.CommandText = sCommandText;
								cmd.CommandTimeout = 300;
								cp.AddParametersToCommand(cmd);
								da.SelectCommand = cmd;
								// The first fill creates the result table, and later fills append
								// rows to it. For example, sets returning 2, 0 and 5 rows give 7.
								// If the first fill yields no table, the next set fills the
								// DataSet again.
								if (fFirst)
									da.Fill(ds);
								else
									da.Fill(dt);
							}

							// On the first pass, make the result be the only table
							if (ds.Tables.Count > 0 && fFirst)
							{
								dt = ds.Tables[0];
								ds.Tables.RemoveAt(0);
								fFirst = false;
							}
						}
					}
				}
			}
			return dt;
		}

		public int ExecuteNonQuery(string sCommandText)
		{
			using (var cxn = this.CreateConnection())
			{
				using (var cmd = cxn.CreateCommand())
				{
					// Set up the command
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = sCommandText;

					// Execute it and return the result
					cxn.Open();
					// Unlike Fill, the command needs the connection opened here. No CommandTimeout
					// is set, so the provider default applies.
					return cmd.ExecuteNonQuery();
				}
			}
		}

		public static IDatabase GetDatabase(CommandDatabase cmd)
		{
			if (cmd.ConnectionType == ConnectionType.SqlServer)
				return new SqlDatabase(cmd.ConnectionString);
			else if (cmd.ConnectionType == ConnectionType.OleDb)
				return new OleDbDatabase(cmd.ConnectionString);
			else if (cmd.ConnectionType == ConnectionType.Odbc)
				return new OdbcDatabase(cmd.ConnectionString);
			// Any other connection type fails here.
			throw new NotImplementedException("The requested database type is not supported");
		}
	}
}
