/*
 * Starts the built program as a console process through AppFolder and checks two jobs that pass
 * through its host: applying a version update, which restarts the client, and returning recent log
 * entries. Each test installs one practice key on a StandIn server and queues commands under it
 * before starting the process.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ionic.Zip;
using LANNERIX.Client.Sync.Shared;
using Xunit;

namespace LANNERIX.Tests
{
	/// <summary>
	/// The jobs the client does through its host, with the program started as the README starts it.
	/// </summary>
	public class HostTests
	{
		private readonly string K1 = StandIn.NewPracticeKey();

		[Fact]
		public void TheHostAppliesAnUpdateAndRestartsTheClientThenTheArchiveCanBeRemoved()
		{
			using (StandIn server = new StandIn())
			using (AppFolder app = new AppFolder(server.Url, K1))
			{
				server.Install(K1);
				using (ZipFile zip = new ZipFile())
				using (MemoryStream ms = new MemoryStream())
				{
					// The update zip holds a single note file, which lets the checks below tell
					// new files from ones archived from the running version.
					zip.AddEntry("update-note.txt", "version 1.0.0.1");
					zip.Save(ms);
					server.Add(K1, "Commands", "01", new CommandUpdateVersion { Version = "1.0.0.1", Filename = "update.zip", ContentData = ms.ToArray() });
				}

				using (Process p = app.Start("console"))
				{
					Assert.EndsWith("succeeded.txt: Started updating from 1.0.0.0 to 1.0.0.1", server.WaitForResult(K1, "01"));
					// Two "started 0 tasks" lines mean the client started once before the update
					// and once after the host restarted it.
					AppFolder.WaitFor(() => app.Entries().Count(o => o == "Task Processor (" + K1 + "): Successfully started 0 tasks.") == 2 ? "" : null, "the client started again");
					AppFolder.WaitFor(() => Directory.Exists(Path.Combine(app.Folder, "Update", "1_0_0_1")) ? null : "", "the download removed");
					AppFolder.Terminate(p);
				}

				Assert.Equal("version 1.0.0.1", File.ReadAllText(Path.Combine(app.Folder, "update-note.txt")));
				Assert.True(File.Exists(Path.Combine(app.Folder, "Archive", "1_0_0_0", "LANNERIX.Client.Sync.Business.dll")));
				Assert.False(File.Exists(Path.Combine(app.Folder, "Archive", "1_0_0_0", "update-note.txt")));
				Assert.Equal(2, app.Entries().Count(o => o.StartsWith("Command Processor (" + K1 + "): Monitoring for new commands")));

				server.Add(K1, "Commands", "02", new CommandRemoveArchive());
				// A second run of the program handles CommandRemoveArchive, which deletes the
				// whole Archive folder.
				using (Process p = app.Start("console"))
				{
					server.WaitForResult(K1, "02");
					AppFolder.Terminate(p);
				}
				Assert.False(Directory.Exists(Path.Combine(app.Folder, "Archive")));
			}
		}

		[Fact]
		public void LogEntriesAreTheNewestOfTheHostSourceAsManyAsAsked()
		{
			using (StandIn server = new StandIn())
			using (AppFolder app = new AppFolder(server.Url, K1))
			{
				server.Install(K1);
				server.Add(K1, "Commands", "01", new CommandGetLogEntries { EntryCount = 2 });

				string sResult;
				using (Process p = app.Start("console"))
				{
					sResult = server.WaitForResult(K1, "01");
					AppFolder.Terminate(p);
				}

				// The content after the first ": " is split into lines, each read as one word,
				// "Information", a number and the message.
				Match[] entries = sResult.Substring(sResult.IndexOf(": ") + 2).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
					.Select(o => Regex.Match(o, @"^\S+ Information (\d+): (.*)$"))
					.ToArray();
				Assert.Equal(2, entries.Length);
				Assert.All(entries, o => Assert.Contains(o.Groups[2].Value, app.Entries()));
				// The first entry's number is the larger, so the entries come newest first.
				Assert.True(int.Parse(entries[0].Groups[1].Value) > int.Parse(entries[1].Groups[1].Value));
				Assert.Contains("Command Processor (" + K1 + "): Monitoring for new commands every 1 minute(s)", entries.Select(o => o.Groups[2].Value));
			}
		}
	}
}
