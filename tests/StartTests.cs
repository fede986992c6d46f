using System.Diagnostics;
using Xunit;

namespace LANNERIX.Tests
{
	public class StartTests
	{
		[Fact]
		public void ConsoleStartHostsTheApplicationUntilSigtermAndLogsItsErrors()
		{
			using (AppFolder app = new AppFolder("http://localhost:1/Service.asmx", "TESTPRACTICE1"))
			{
				using (Process p = app.Start("console"))
				{
					app.WaitForEntry("Task Processor (TESTPRACTICE1): Successfully started 0 tasks.");
					Assert.False(p.HasExited);
					AppFolder.Terminate(p);
				}
				Assert.Contains(app.Entries(), o => o.StartsWith("Configuration.InitializeFromServer: Error"));
				Assert.Contains("Command Processor (TESTPRACTICE1): Successfully stopped", app.Entries());
			}
		}
	}
}
