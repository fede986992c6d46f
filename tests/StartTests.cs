/*
 * Runs the host executable from a fresh app folder under each launcher, waits until its task
 * processor reports starting, then terminates it and checks the log for the configuration error
 * and the orderly stop of the command processor.
 */
using System.Diagnostics;
using Xunit;

namespace LANNERIX.Tests
{
	public class StartTests
	{
		// The console start, and the service way under mono-service as the README starts it
		[Theory]
		[InlineData("mono", "LANNERIX.Client.Sync.Host.exe console")]
		[InlineData("mono-service", "--no-daemon -l:service.lock LANNERIX.Client.Sync.Host.exe")]
		public void StartHostsTheApplicationUntilSigtermAndLogsItsErrors(string sCommand, string sArguments)
		{
			using (AppFolder app = new AppFolder("http://localhost:1/Service.asmx", "TESTPRACTICE1"))
			{
				using (Process p = app.StartCommand(sCommand, sArguments))
				{
					app.WaitForEntry("Task Processor (TESTPRACTICE1): Successfully started 0 tasks.");
					Assert.False(p.HasExited);
					AppFolder.Terminate(p);
				}
				// These entries are read only after the process has been terminated, so lines
				// written during shutdown are included.
				Assert.Contains(app.Entries(), o => o.StartsWith("Configuration.InitializeFromServer: Error"));
				Assert.Contains("Command Processor (TESTPRACTICE1): Successfully stopped", app.Entries());
			}
		}
	}
}
