/*
 * Runs database commands and recurring tasks inside the test process against a SQLite file opened
 * through the ODBC driver named SQLite3. The constructor creates a Patient table with two rows,
 * installs one practice key on a new StandIn server and keeps its Certificate. Each test adds
 * commands or tasks to the server, calls StartProcessing with a RecordingHost, then waits for
 * posted results or log entries. Dispose stops processing before disposing the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LANNERIX.Client.Sync.Business;
using LANNERIX.Client.Sync.Data;
using LANNERIX.Client.Sync.Shared;
using Xunit;

namespace LANNERIX.Tests
{
	/// <summary>
	/// Database commands and recurring database tasks over ODBC on an SQLite file database.
	/// </summary>
	public sealed class DatabaseTests : IDisposable
	{
		private readonly string K1 = StandIn.NewPracticeKey();
		private readonly RecordingHost Host = new RecordingHost();
		private readonly StandIn Server = new StandIn();
		private readonly string ConnectionString;
		private Certificate Cert;

		public DatabaseTests()
		{
			ConnectionString = "Driver=SQLite3;Database=" + Path.Combine(Server.DataFolder, "practice.db");
			IDatabase db = Database.GetDatabase(new CommandDatabase { ConnectionType = ConnectionType.Odbc, ConnectionString = ConnectionString });
			db.ExecuteNonQuery("CREATE TABLE Patient (ID INTEGER, Name TEXT, Visit TIMESTAMP)");
			// Ann's visit falls after the MinDate that command 04 uses below and Bob's before it,
			// so the date parameter separates them.
			db.ExecuteNonQuery("INSERT INTO Patient VALUES (1, 'Ann', '2026-01-05 10:00:00'), (2, 'Bob', '2024-03-01 00:00:00')");
			Cert = Server.Install(K1);
		}

		public void Dispose()
		{
			Cert.StopProcessing();
			Server.Dispose();
		}

		/// <summary>
		/// T needs a public parameterless constructor; the statements are appended to CommandList
		/// in the order given, which is the order their results appear in.
		/// </summary>
		private T Command<T>(params SqlCommand[] statements) where T : CommandDatabase, new()
		{
			T cmd = new T { ConnectionType = ConnectionType.Odbc, ConnectionString = ConnectionString };
			cmd.CommandList.AddRange(statements);
			return cmd;
		}

		private static SqlCommand Read(string sResultKey, string sCommandText)
		{
			return new SqlCommand { SqlAccess = SqlAccess.Read, ResultKey = sResultKey, CommandText = sCommandText };
		}

		private string ResultXml(string sCode)
		{
			// WaitForResult gives the result file's name, which here must end in succeeded.xml.
			string sResult = Server.WaitForResult(K1, sCode);
			Assert.EndsWith("succeeded.xml", sResult);
			// Whitespace between tags is removed so the assertions can match the XML as one
			// compact string, for example "<a>\n  <b>" becomes "<a><b>".
			return Regex.Replace(File.ReadAllText(Path.Combine(Server.DataFolder, K1, "Results", sResult)), @">\s+<", "><");
		}

		[Fact]
		public void DatabaseCommandsRunReaderAndNonReaderStatementsWithInlineOrServerParameters()
		{
			// Command 01 runs its write first and its read second; the write reports its affected
			// rows under its ResultKey as Count 1, and the read already sees Cid.
			Server.Add(K1, "Commands", "01", Command<CommandDatabase>(
				new SqlCommand { SqlAccess = SqlAccess.Write, ResultKey = "Inserted", CommandText = "INSERT INTO Patient VALUES (3, 'Cid', '2026-02-01 00:00:00')" },
				Read("Patients", "SELECT ID, Name FROM Patient ORDER BY ID")));
			// With an empty ResultKey, the table-list result names its table Table0.
			Server.Add(K1, "Commands", "02", Command<CommandGetTableList>(Read("", "SELECT name FROM sqlite_master WHERE type = 'table'")));
			ParameterizedCommandDatabase inline = Command<ParameterizedCommandDatabase>(Read("Names", "SELECT Name FROM Patient WHERE ID = ?"));
			// The statement runs once per parameter in list order, filling "?" with each ID, so ID
			// 2 gives Bob before ID 1 gives Ann.
			inline.CommandParameterList = new List<CommandParameterBase> { new CommandParameterID { ID = "2" }, new CommandParameterID { ID = "1" } };
			Server.Add(K1, "Commands", "03", inline);
			Server.Add(K1, "Commands", "04", Command<CommandGetPatientList>(Read("Recent", "SELECT Name FROM Patient WHERE Visit >= ?")));
			// Command 04's parameter comes from the server under Parameters/04 rather than inside
			// the command; its MinDate fills the "?" and selects Ann and Cid, and Cid is there
			// only because command 01 inserted him earlier.
			Server.Add(K1, "Parameters/04", "a", new CommandParameterDate { MinDate = new DateTime(2026, 1, 1) }.Serialize());

			Cert.StartProcessing(Host, new Application());

			Assert.Contains("<Inserted><Count>1</Count></Inserted><Patients><ID>1</ID><Name>Ann</Name></Patients><Patients><ID>2</ID><Name>Bob</Name></Patients><Patients><ID>3</ID><Name>Cid</Name></Patients>", ResultXml("01"));
			Assert.Contains("<Table0><name>Patient</name></Table0>", ResultXml("02"));
			Assert.Contains("<Names><Name>Bob</Name></Names><Names><Name>Ann</Name></Names>", ResultXml("03"));
			Assert.Contains("<Recent><Name>Ann</Name></Recent><Recent><Name>Cid</Name></Recent>", ResultXml("04"));
		}

		[Fact]
		public void AFailingStatementSendsItsErrorAndTheOtherCommandsKeepWorking()
		{
			Server.Add(K1, "Commands", "01", Command<CommandDatabase>(Read("Missing", "SELECT * FROM Missing")));
			Server.Add(K1, "Commands", "02", Command<CommandDatabase>(Read("Patients", "SELECT Name FROM Patient WHERE ID = 1")));

			Cert.StartProcessing(Host, new Application());

			string sFailure = Server.WaitForResult(K1, "01");
			// A failed result is a text result whose content carries the driver's message.
			Assert.Contains("-failed.txt: ", sFailure);
			Assert.Contains("no such table: Missing", sFailure);
			// The same error is written to the host's log under the command processor's name and
			// the practice key.
			Assert.Contains("no such table: Missing", Host.WaitForEntry("CommandProcessor.DatabaseCommand (" + K1 + "): Error"));
			Assert.Contains("<Patients><Name>Ann</Name></Patients>", ResultXml("02"));
		}

		[Fact]
		public void RecurringTasksDueTodayRunAndPostResultsUnlessTheFirstTableIsEmpty()
		{
			// Start, end and step are all midnight, which gives one start time of 00:00 that has
			// already passed today.
			string sPassed = "00:00:00,00:00:00,00:00:00";
			DateTime dtToday = DateTime.Today;
			// Each recurrence lands on today: daily steps of one day from three days back, weekly
			// on today's weekday from two weeks back, monthly on today's day from two months back;
			// the single one keeps its window open until 23:59:59, since a single date whose end
			// time has passed is never due.
			RecurrenceBase[] recurrences =
			{
				new RecurrenceSingle { DateStart = dtToday, TimeInfo = "00:00:00,23:59:59,00:00:00" },
				new RecurrenceDaily { DateStart = dtToday.AddDays(-3), RecurrenceOffset = 1, TimeInfo = sPassed },
				new RecurrenceWeekly { DateStart = dtToday.AddDays(-14), RecurrenceOffset = 1, DaysOfWeek = ((int)dtToday.DayOfWeek).ToString(), TimeInfo = sPassed },
				new RecurrenceMonthlyAbsolute { DateStart = dtToday.AddMonths(-2), RecurrenceOffset = 1, DaysOfMonth = dtToday.Day.ToString(), TimeInfo = sPassed }
			};
			for (int i = 0; i < recurrences.Length; i++)
				Server.Add(K1, "Tasks", "T" + i, new TaskBase { DisplayName = "Task" + i, Recurrence = recurrences[i], Command = Command<CommandDatabase>(Read("Patients", "SELECT Name FROM Patient WHERE ID = 2")) });
			// Empty's first statement finds no row with ID 9, so nothing is posted even though its
			// second statement returns every patient.
			Server.Add(K1, "Tasks", "Empty", new TaskBase { DisplayName = "Empty", Recurrence = recurrences[1], Command = Command<CommandDatabase>(Read("None", "SELECT Name FROM Patient WHERE ID = 9"), Read("Patients", "SELECT Name FROM Patient")) });

			Cert.StartProcessing(Host, new Application());

			for (int i = 0; i < recurrences.Length; i++)
				Assert.Contains("<Patients><Name>Bob</Name></Patients>", ResultXml("T" + i));
			// The host log shows Empty processed successfully with a result length of 0.
			Assert.Contains("succeeded = True, result length = 0", Host.WaitForEntry("Processed recurring task Empty (" + K1 + ")"));
			// Gives a late post from Empty a second to show up before its results are checked.
			Thread.Sleep(1000);
			Assert.Empty(Server.Results(K1, "Empty"));
			// Every other task posted exactly one result.
			Assert.All(Enumerable.Range(0, recurrences.Length), i => Assert.Single(Server.Results(K1, "T" + i)));
		}

		[Fact]
		public void AddTaskReplacesTheTaskWithTheSameCode()
		{
			TaskBase later = new TaskBase { DisplayName = "Later", Recurrence = new RecurrenceSingle { DateStart = DateTime.Today.AddDays(9) }, Command = Command<CommandDatabase>() };
			Server.Add(K1, "Tasks", "T1", later);
			Cert.StartProcessing(Host, new Application());
			Host.WaitForEntry("Task Processor (" + K1 + "): Successfully started 1 task.");

			// The same object is changed and passed to AddTask under code T1: the running task is
			// stopped under its old name Later, the replacement is logged as Now, and being daily
			// from today it runs and posts Ann.
			later.DisplayName = "Now";
			later.Recurrence = new RecurrenceDaily { DateStart = DateTime.Today, RecurrenceOffset = 1 };
			later.Command = Command<CommandDatabase>(Read("Patients", "SELECT Name FROM Patient WHERE ID = 1"));
			Cert.TaskProcessor.AddTask("T1", later);

			Host.WaitForEntry("Later (" + K1 + "): Successfully stopped.");
			Host.WaitForEntry("Task Processor (" + K1 + "): Replaced existing task - Now");
			Assert.Contains("<Patients><Name>Ann</Name></Patients>", ResultXml("T1"));
		}
	}
}
