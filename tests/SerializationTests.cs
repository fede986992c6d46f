/*
 * Round-trips the shared data types: a TaskBase through its Serialize and CommandBase.Deserialize,
 * and a DataSetWrapper through protobuf-net's Serializer. The checks show that the recurrence,
 * command and parameter come back as their own subclasses with their values, and that a data set
 * keeps its tables, column types and rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using LANNERIX.Client.Sync.Shared;
using ProtoBuf;
using Xunit;

namespace LANNERIX.Tests
{
	public class SerializationTests
	{
		[Fact]
		public void ATaskWithARecurrenceAndAParameterizedCommandSurvivesSerialization()
		{
			TaskBase tb = new TaskBase
			{
				DisplayName = "Patients",
				Recurrence = new RecurrenceWeekly { DateStart = new DateTime(2026, 1, 5), RecurrenceOffset = 2, DaysOfWeek = "3,1", TimeInfo = "08:00:00,10:00:00,00:30:00" },
				Command = new ParameterizedCommandDatabase
				{
					ConnectionType = ConnectionType.Odbc,
					ConnectionString = "Driver=SQLite3;Database=x.db",
					CommandList = { new SqlCommand { SqlAccess = SqlAccess.Write, ResultKey = "Count", CommandText = "DELETE FROM t" } },
					CommandParameterList = new List<CommandParameterBase> { new CommandParameterDateID { MinDate = new DateTime(2025, 1, 1), ID = "7" } }
				}
			};

			// The copy is read back through the base type, so the cast succeeds only if the task's
			// own type is restored.
			TaskBase copy = (TaskBase)CommandBase.Deserialize(tb.Serialize());

			RecurrenceWeekly rw = Assert.IsType<RecurrenceWeekly>(copy.Recurrence);
			// "3,1" comes back as the sorted list 1, 3.
			Assert.Equal(new[] { 1, 3 }, rw.DaysOfWeekList);
			// From 08:00 to 10:00 in steps of 30 minutes the list stops at 09:30, because 10:00,
			// equal to the end, is left out.
			Assert.Equal(new[] { TimeSpan.FromHours(8), TimeSpan.FromHours(8.5), TimeSpan.FromHours(9), TimeSpan.FromHours(9.5) }, rw.StartTimesList);
			ParameterizedCommandDatabase pcd = Assert.IsType<ParameterizedCommandDatabase>(copy.Command);
			Assert.Equal(ConnectionType.Odbc, pcd.ConnectionType);
			Assert.Equal("DELETE FROM t", Assert.Single(pcd.CommandList).CommandText);
			Assert.Equal(SqlAccess.Write, pcd.CommandList[0].SqlAccess);
			CommandParameterDateID p = Assert.IsType<CommandParameterDateID>(Assert.Single(pcd.CommandParameterList));
			Assert.Equal("7", p.ID);
			Assert.Equal(new DateTime(2025, 1, 1), p.MinDate);
		}

		[Fact]
		public void ADataSetWrapperKeepsTablesNamesTypesAndRows()
		{
			DataSet ds = new DataSet();
			DataTable dt = ds.Tables.Add("Patients");
			dt.Columns.Add("ID", typeof(int));
			dt.Columns.Add("Name", typeof(string));
			dt.Rows.Add(1, "Ann");
			// DataTable stores the null as DBNull, which is what the copy must give back.
			dt.Rows.Add(2, null);
			// A table with a column but no rows has to survive too, keeping its place after
			// Patients.
			ds.Tables.Add("Empty").Columns.Add("Count", typeof(int));

			DataSetWrapper copy;
			using (MemoryStream ms = new MemoryStream())
			{
				Serializer.Serialize(ms, new DataSetWrapper(ds));
				ms.Position = 0;
				copy = Serializer.Deserialize<DataSetWrapper>(ms);
			}
			DataSet result = copy.GetDataSet();

			Assert.Equal(new[] { "Patients", "Empty" }, copy.TableNames);
			Assert.Equal(typeof(int), result.Tables["Patients"].Columns["ID"].DataType);
			Assert.Equal("Ann", result.Tables["Patients"].Rows[0]["Name"]);
			Assert.Equal(DBNull.Value, result.Tables["Patients"].Rows[1]["Name"]);
			Assert.Empty(result.Tables["Empty"].Rows);
		}
	}
}
