/*
 * Exercises the folder monitor task inside the test process, with outbound and archive folders in
 * a new StandIn data folder and one installed key. Start registers a daily task that sends *.txt
 * files from outbound in batches no larger than the given threshold, archives them, and uses a
 * purge age of 30 under which a one-day archive survives and a forty-day one goes. Write creates a
 * file holding its own name with a backdated write time, so age decides the order, and Names lists
 * a folder's files sorted. The server's results for task code FM are folders, one per sent batch.
 */
using System;
using System.IO;
using System.Linq;
using LANNERIX.Client.Sync.Business;
using LANNERIX.Client.Sync.Shared;
using Xunit;

namespace LANNERIX.Tests
{
	/// <summary>
	/// The folder monitor task, processing in the test's own AppDomain against the stand-in.
	/// </summary>
	public sealed class FolderMonitorTests : IDisposable
	{
		private readonly string K1 = StandIn.NewPracticeKey();
		private readonly RecordingHost Host = new RecordingHost();
		private readonly StandIn Server = new StandIn();
		private readonly string Outbound;
		private readonly string Archive;
		private readonly Certificate Cert;

		public FolderMonitorTests()
		{
			Outbound = Directory.CreateDirectory(Path.Combine(Server.DataFolder, "outbound")).FullName;
			Archive = Directory.CreateDirectory(Path.Combine(Server.DataFolder, "archive")).FullName;
			Cert = Server.Install(K1);
		}

		public void Dispose()
		{
			Cert.StopProcessing();
			Server.Dispose();
		}

		private void Start(int iThreshold)
		{
			CommandFolderMonitor cfm = new CommandFolderMonitor { OutboundTargetFolder = Outbound, OutboundFilenamePattern = "*.txt", OutboundArchiveFolder = Archive, OutboundFileCountThreshold = iThreshold, OutboundPurgeAge = 30 };
			Server.Add(K1, "Tasks", "FM", new TaskBase { DisplayName = "Outbound", Recurrence = new RecurrenceDaily(), Command = cfm });
			Cert.StartProcessing(Host, new Application());
		}

		private static void Write(string sFolder, string sName, TimeSpan tsAge)
		{
			string sFile = Path.Combine(sFolder, sName);
			File.WriteAllText(sFile, sName);
			// The write time is set after writing, because writing stamps the current time.
			File.SetLastWriteTime(sFile, DateTime.Now - tsAge);
		}

		private string[] Names(string sFolder)
		{
			return Directory.GetFiles(sFolder).Select(Path.GetFileName).OrderBy(o => o).ToArray();
		}

		[Fact]
		public void FilesGoOldestFirstInBatchesAndAreArchivedWhileOldArchivesArePurged()
		{
			Write(Outbound, "c.txt", TimeSpan.FromMinutes(1));
			Write(Outbound, "a.txt", TimeSpan.FromMinutes(3));
			Write(Outbound, "b.txt", TimeSpan.FromMinutes(2));
			Write(Outbound, "skip.dat", TimeSpan.Zero);
			// An archived a.txt already exists, so the new a.txt is archived as a_1.txt; old.txt,
			// at 40 days, is past the purge age and is the one file deleted.
			Write(Archive, "a.txt", TimeSpan.FromDays(1));
			Write(Archive, "old.txt", TimeSpan.FromDays(40));

			// With a threshold of 2, the oldest two, a and b, form the first batch and c the
			// second; skip.dat never matches *.txt and stays.
			Start(2);

			Host.WaitForEntry("Folder Monitor: Deleted 1 archived file(s) from " + Archive);
			AppFolder.WaitFor(() => Server.Results(K1, "FM").Length == 2 && Names(Outbound).Length == 1 ? "" : null, "two batches sent");
			Assert.Equal(new[] { "a.txt", "b.txt" }, Names(Server.Results(K1, "FM")[0]));
			Assert.Equal(new[] { "c.txt" }, Names(Server.Results(K1, "FM")[1]));
			Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Server.Results(K1, "FM")[0], "a.txt")));
			Assert.Equal(new[] { "a.txt", "a_1.txt", "b.txt", "c.txt" }, Names(Archive));
			Assert.Equal(new[] { "skip.dat" }, Names(Outbound));

			// The task keeps watching after its first pass: a file written later goes out as a
			// third batch.
			Write(Outbound, "d.txt", TimeSpan.Zero);
			AppFolder.WaitFor(() => Server.Results(K1, "FM").Length == 3 ? "" : null, "a new file sent");
			Assert.Equal(new[] { "d.txt" }, Names(Server.Results(K1, "FM")[2]));
		}

		[Fact]
		public void AHeldFileIsSkippedAndAFailedBatchLeavesItsFilesInPlace()
		{
			Write(Outbound, "a.txt", TimeSpan.FromMinutes(2));
			Write(Outbound, "held.txt", TimeSpan.FromMinutes(1));
			// FileShare.None holds held.txt open exclusively, so the monitor lists it as skipped
			// while a.txt goes out.
			using (new FileStream(Path.Combine(Outbound, "held.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				Start(10);
				Assert.Contains("held.txt", Host.WaitForEntry("Folder Monitor: The following file(s) were skipped"));
			}
			Assert.Equal(new[] { "a.txt" }, Names(Server.Results(K1, "FM")[0]));
			Assert.Equal(new[] { "held.txt" }, Names(Outbound));

			// After the StandIn's Server member is disposed, sending the next batch fails, so
			// b.txt and held.txt stay in outbound and the archive still holds only a.txt.
			Server.Server.Dispose();
			Write(Outbound, "b.txt", TimeSpan.Zero);
			Host.WaitForEntry("Folder Monitor: The following error occurred while processing a file list");
			Assert.Equal(new[] { "b.txt", "held.txt" }, Names(Outbound));
			Assert.Equal(new[] { "a.txt" }, Names(Archive));
		}

		[Fact]
		public void ABatchThatCannotBeArchivedEndsTheScan()
		{
			Write(Outbound, "a.txt", TimeSpan.FromMinutes(2));
			Write(Outbound, "b.txt", TimeSpan.FromMinutes(1));
			// Without the archive folder the first one-file batch is sent but cannot be archived;
			// the scan ends there, so b.txt is never sent and a.txt also stays in outbound.
			Directory.Delete(Archive);

			Start(1);

			Host.WaitForEntry("Folder Monitor: The following error occurred while processing a file list");
			Assert.Equal(new[] { "a.txt" }, Names(Server.Results(K1, "FM").Single()));
			Assert.Equal(new[] { "a.txt", "b.txt" }, Names(Outbound));
		}
	}
}
