/*
 * Copies the build output into a new temporary folder, points its config at a given server URL and
 * practice keys, and runs the host under mono with an event log kept in that folder. Start and
 * StartCommand record each process id so Dispose can kill leftovers before deleting the folder.
 * Run waits for the process to exit and returns its standard output. Entries reads that event log,
 * and WaitForEntry polls it until a message with a given start appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Unix.Native;

namespace LANNERIX.Tests
{
	/// <summary>
	/// A copy of the program in a temporary folder, with its configuration pointed at a server and
	/// practice keys and an event log of its own; started as the README starts it.
	/// </summary>
	public sealed class AppFolder : IDisposable
	{
		public const string Source = "LANNERIX.Client.Sync";

		private readonly List<int> _Processes = new List<int>();

		public string Folder { get; private set; }
		public string EventLogFolder { get; private set; }

		public AppFolder(string sUrl, string sPracticeKeys)
		{
			Folder = Path.Combine(Path.GetTempPath(), "lannerix-" + Guid.NewGuid().ToString("N"));
			EventLogFolder = Path.Combine(Folder, "eventlog");
			Directory.CreateDirectory(EventLogFolder);
			foreach (string sFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
			{
				string sName = Path.GetFileName(sFile);
				// Skips the test runner and the test assemblies; the host exe and its config must
				// be among the copied files.
				if (!sName.StartsWith("xunit") && !sName.StartsWith("Microsoft") && !sName.StartsWith("LANNERIX.Tests"))
					File.Copy(sFile, Path.Combine(Folder, sName));
			}
			string sConfig = Path.Combine(Folder, "LANNERIX.Client.Sync.Host.exe.config");
			// Exact string replacement: text that is not found leaves the config as it was, with
			// no error.
			File.WriteAllText(sConfig, File.ReadAllText(sConfig)
				.Replace("http://localhost:8731/Service.asmx", sUrl)
				.Replace("<value>PRACTICE1</value>", "<value>" + sPracticeKeys + "</value>"));
		}

		public Process Start(params string[] args)
		{
			return StartCommand("mono", "LANNERIX.Client.Sync.Host.exe " + string.Join(" ", args));
		}

		public Process StartCommand(string sCommand, string sArguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo(sCommand, sArguments)
			{
				WorkingDirectory = Folder,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
			Process p = Process.Start(psi);
			_Processes.Add(p.Id);
			return p;
		}

		public string Run(params string[] args)
		{
			using (Process p = Start(args))
			{
				// Reads to the end before waiting, since a child blocked on a full output pipe
				// would never exit.
				string sOutput = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return sOutput;
			}
		}

		public static void Terminate(Process p)
		{
			Syscall.kill(p.Id, Signum.SIGTERM);
			Xunit.Assert.True(p.WaitForExit(60000), "the program did not stop");
		}

		public List<string> Entries()
		{
			// Mono's EventLog takes its store from this variable, so it is set in this test
			// process too, for all later reads.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
			if (!EventLog.SourceExists(Source))
				return new List<string>();
			using (EventLog el = new EventLog("Application", ".", Source))
				return el.Entries.Cast<EventLogEntry>().Select(o => o.Message).ToList();
		}

		public string WaitForEntry(string sStart)
		{
			return WaitFor(() => Entries().FirstOrDefault(o => o.StartsWith(sStart)), sStart);
		}

		public static T WaitFor<T>(Func<T> f, string sWhat) where T : class
		{
			// Polls every 200 ms for 90 seconds; null from f means not yet.
			for (DateTime dtEnd = DateTime.Now.AddSeconds(90); DateTime.Now < dtEnd; Thread.Sleep(200))
			{
				T t = f();
				if (t != null)
					return t;
			}
			throw new TimeoutException("Waited in vain for " + sWhat);
		}

		public void Dispose()
		{
			// Processes a failed test left running
			foreach (int iProcess in _Processes)
				Syscall.kill(iProcess, Signum.SIGKILL);
			Directory.Delete(Folder, true);
		}
	}
}
