using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using LANNERIX.Client.Sync.Business;
using LANNERIX.Client.Sync.Shared;
using Xunit;

namespace LANNERIX.Tests
{
	/// <summary>
	/// The rules under the jobs, with a practice's certificate processing in the test's own AppDomain.
	/// </summary>
	public class TokenTests
	{
		private readonly string K1 = StandIn.NewPracticeKey();
		private readonly RecordingHost Host = new RecordingHost();

		[Fact]
		public void ATokenTheServerReportsExpiredIsResetAndTheNextPollGetsANewOne()
		{
			using (StandIn server = new StandIn())
			{
				Certificate cert = server.Install(K1);
				server.Server.TokenWindow = TimeSpan.FromSeconds(2);
				server.Add(K1, "Commands", "01", new CommandRetrieveVersion());
				try
				{
					cert.StartProcessing(Host, new Application());
					server.WaitForResult(K1, "01");
					string sToken = cert.CurrentToken.CertificateToken;
					// Sleeping 2.5 seconds against a 2-second window leaves the token from the
					// first poll expired before the restart.
					Thread.Sleep(2500);
					server.Add(K1, "Commands", "02", new CommandRetrieveVersion());
					cert.StopProcessing();
					cert.StartProcessing(Host, new Application());
					Host.WaitForEntry("CommandProcessor.CheckForCommands (" + K1 + "): Status - SecurityTokenExpired - resetting security token");
					// The poll that hits the expired token only resets it, so command 02 has no
					// result until the next start.
					Assert.Empty(server.Results(K1, "02"));

					cert.StopProcessing();
					cert.StartProcessing(Host, new Application());
					server.WaitForResult(K1, "02");
					Assert.NotEqual(sToken, cert.CurrentToken.CertificateToken);
				}
				finally
				{
					cert.StopProcessing();
				}
			}
		}

		[Fact]
		public void AResponseWhoseSignatureFailsIsNotActedOn()
		{
			using (StandIn server = new StandIn())
			{
				Certificate cert = server.Install(K1);
				string K2 = StandIn.NewPracticeKey();
				server.Add(K1, "Commands", "01", new CommandRetrieveVersion());
				// A fresh 2048-bit key, not the pair the client already holds, so every signed
				// response fails verification.
				server.Restart(new RSACryptoServiceProvider(2048));
				try
				{
					cert.StartProcessing(Host, new Application());
					Assert.Contains("Verification failed", Host.WaitForEntry("Configuration.InitializeFromServer: Error"));
					Assert.Contains("Verification failed", Host.WaitForEntry("CommandProcessor.CheckForCommands (" + K1 + "): Error"));
					Assert.Equal(TimeSpan.FromMinutes(20), cert.PollingFrequency);
					// The command was handed out by the server, but no result appears because the
					// client did not act on it.
					Assert.True(File.Exists(Path.Combine(server.DataFolder, K1, "Sent", "01.xml")));
					Assert.Empty(server.Results(K1, "01"));

					Assert.Throws<Exception>(() => new Certificate(K2).InstallClientCertificate("admin", "secret"));
					Assert.Throws<Exception>(() => new Certificate(K2).ClientPrivateKey);
				}
				finally
				{
					cert.StopProcessing();
				}
			}
		}
	}
}
