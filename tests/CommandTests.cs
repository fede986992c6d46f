/*
 * Drives the built program through AppFolder, against a StandIn server that keeps each practice
 * key's certificate, tasks, commands and posted results under its data folder. AppFolder either
 * runs a one-shot job such as install and returns its output, or starts the program as a console
 * process whose log entries can be waited on. Each test opens the server first and the app folder
 * inside it, so both are disposed together. Console processes are terminated before the later
 * assertions read the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LANNERIX.Client.Sync.Shared;
using Xunit;
using Certificate = LANNERIX.Client.Sync.Business.Certificate;

namespace LANNERIX.Tests
{
	/// <summary>
	/// The jobs of the program started as the README starts it, against the stand-in server.
	/// </summary>
	public class CommandTests
	{
		/// <summary>
		/// xUnit creates a new instance for every test, so each test gets its own two keys from
		/// NewPracticeKey.
		/// </summary>
		private readonly string K1 = StandIn.NewPracticeKey();
		private readonly string K2 = StandIn.NewPracticeKey();

		[Fact]
		public void InstallGivesEachPracticeKeyItsOwnCertificateOnlyWithTheRightCredentials()
		{
			using (StandIn server = new StandIn())
			using (AppFolder app = new AppFolder(server.Url, K1 + "," + K2))
			{
				// The keys are passed as "K1,K2", and install answers with one line per key in
				// that order; with the wrong password K1 gets no client.cer on the server.
				Assert.Equal(K1 + ": InvalidCredentials\n" + K2 + ": InvalidCredentials\n", app.Run("install", "admin", "wrong"));
				Assert.False(File.Exists(Path.Combine(server.DataFolder, K1, "client.cer")));

				Assert.Equal(K1 + ": Success\n" + K2 + ": Success\n", app.Run("install", "admin", "secret"));

				// Found again in this process with its private key: the server accepts its signature.
				Certificate cert1 = new Certificate(K1);
				Assert.NotNull(cert1.CurrentToken.CertificateToken);
				// Both keys were installed in one run, yet each loads its own certificate: the
				// SHA-1 thumbprint of the client.cer the server kept for K1 matches K1's
				// CertificateKey, and K2's key differs.
				Assert.Equal(new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(server.DataFolder, K1, "client.cer")).GetCertHashString(), cert1.ClientPrivateKey.CertificateKey);
				Assert.NotEqual(cert1.ClientPrivateKey.CertificateKey, new Certificate(K2).ClientPrivateKey.CertificateKey);
			}
		}

		[Fact]
		public void EachPracticeLoadsItsConfigurationAndTheServiceUrlIsWrittenToTheConfigFile()
		{
			// The app is configured with a URL that differs from the server's only in the page
			// name, so finding server.Url in the config file at the end shows the program wrote it
			// there.
			using (StandIn server = new StandIn())
			using (AppFolder app = new AppFolder(server.Url.Replace("Service.asmx", "Old.asmx"), K1 + "," + K2))
			{
				server.Install(K1);
				server.Install(K2);
				// Only K1 gets a polling frequency file, set to 5; K2 has none and is expected to
				// fall back to 1 minute, as asserted below.
				File.WriteAllText(Path.Combine(server.DataFolder, K1, "PollingFrequency.txt"), "5");
				// The task's single date is thirty days away, so it is started and scheduled but
				// not yet due.
				server.Add(K1, "Tasks", "T1", new TaskBase { DisplayName = "Later", Recurrence = new RecurrenceSingle { DateStart = DateTime.Today.AddDays(30) }, Command = new CommandDatabase { ConnectionType = ConnectionType.Odbc } });

				using (Process p = app.Start("console"))
				{
					app.WaitForEntry("Task Processor (" + K1 + "): Successfully started 1 task.");
					app.WaitForEntry("Task Processor (" + K2 + "): Successfully started 0 tasks.");
					AppFolder.Terminate(p);
				}

				Assert.Contains("Command Processor (" + K1 + "): Monitoring for new commands every 5 minute(s)", app.Entries());
				Assert.Contains("Command Processor (" + K2 + "): Monitoring for new commands every 1 minute(s)", app.Entries());
				Assert.Contains("Later (" + K1 + "): Successfully started.", app.Entries());
				Assert.Contains(server.Url, File.ReadAllText(Path.Combine(app.Folder, "LANNERIX.Client.Sync.Host.exe.config")));
			}
		}

		[Fact]
		public void EachCommandRunsOnceAndItsResultArrivesReadable()
		{
			using (StandIn server = new StandIn())
			using (AppFolder app = new AppFolder(server.Url, K1 + "," + K2))
			{
				server.Install(K1);
				server.Install(K2);
				Directory.CreateDirectory(Path.Combine(app.Folder, "Archive", "1_0_0_0"));
				// Handed out one per answer, so all but the first come with the answer to a result.
				server.Add(K1, "Commands", "01", new CommandRetrieveVersion());
				server.Add(K1, "Commands", "02", new CommandPollingFrequency { NewFrequency = 3 });
				server.Add(K1, "Commands", "03", new CommandFolderMonitor { InboundTargetFolder = app.Folder, OutboundTargetFolder = app.Folder, OutboundArchiveFolder = Path.Combine(app.Folder, "Missing") });
				server.Add(K1, "Commands", "04", new CommandRemoveArchive());
				server.Add(K1, "Commands", "05", new DatabaseConnection { ConnectionType = ConnectionType.Odbc });
				server.Add(K1, "Commands", "06", new CommandReloadConfiguration());
				server.Add(K2, "Commands", "01", new CommandRetrieveVersion());

				using (Process p = app.Start("console"))
				{
					// Once the results for K1's 06 and K2's 01 are in, the process is kept running
					// until the reload shows in the log.
					server.WaitForResult(K1, "06");
					server.WaitForResult(K2, "01");
					// Two 1-minute monitoring lines are needed, one from start-up and one after
					// command 06 reloads the configuration; the reload brings back the server's
					// frequency of 1 even though command 02 had set 3.
					AppFolder.WaitFor(() => app.Entries().Count(o => o == "Command Processor (" + K1 + "): Monitoring for new commands every 1 minute(s)") == 2 ? "" : null, "the reload");
					AppFolder.Terminate(p);
				}

				Assert.EndsWith("succeeded.txt: Running version 1.0.0.0", server.WaitForResult(K1, "01"));
				Assert.EndsWith("succeeded.txt: Changed polling frequency from 1 to 3", server.WaitForResult(K1, "02"));
				// The outbound archive path under Missing does not exist, so command 03 fails with
				// that message while the other commands still succeed.
				Assert.EndsWith("failed.txt: The OutboundArchiveFolder directory does not exist\n", server.WaitForResult(K1, "03"));
				Assert.EndsWith("succeeded.txt: Deleted folder " + Path.Combine(app.Folder, "Archive"), server.WaitForResult(K1, "04"));
				Assert.False(Directory.Exists(Path.Combine(app.Folder, "Archive")));
				// DatabaseConnection is not a command type the processor handles, so its result is
				// a failure naming the full type.
				Assert.EndsWith("failed.txt: CommandProcessor.ProcessCommand: Unrecognized Command Type - LANNERIX.Client.Sync.Shared.DatabaseConnection", server.WaitForResult(K1, "05"));
				Assert.EndsWith("succeeded.txt: Success", server.WaitForResult(K1, "06"));
				Assert.EndsWith("succeeded.txt: Running version 1.0.0.0", server.WaitForResult(K2, "01"));
				// Each command ran only once: there is one result for 01, and no command file is
				// left in K1's Commands folder on the server.
				Assert.Single(server.Results(K1, "01"));
				Assert.Empty(Directory.GetFiles(Path.Combine(server.DataFolder, K1, "Commands")));
			}
		}
	}
}
