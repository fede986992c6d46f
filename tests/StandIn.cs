using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Shared;
using Stubs;
using Xunit;
using Certificate = LANNERIX.Client.Sync.Business.Certificate;

namespace LANNERIX.Tests
{
	/// <summary>
	/// The stand-in sync server on a free loopback port with a data folder of its own. On Dispose it
	/// stops and removes its folder and the client certificates installed with it.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public static readonly X509Certificate2 ServerKeyPair = new X509Certificate2("ServerCertificate.pfx", "", X509KeyStorageFlags.Exportable);

		public string Url { get; private set; }
		public string DataFolder { get; private set; }
		public SyncServer Server { get; private set; }

		public StandIn()
		{
			TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
			tl.Start();
			Url = string.Format("http://localhost:{0}/Service.asmx", ((IPEndPoint)tl.LocalEndpoint).Port);
			tl.Stop();
			DataFolder = Path.Combine(Path.GetTempPath(), "lannerix-data-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(DataFolder);
			File.WriteAllText(Path.Combine(DataFolder, "credentials.txt"), "admin secret\n");
			Restart((RSACryptoServiceProvider)ServerKeyPair.PrivateKey);
		}

		/// <summary>
		/// Starts the server again on the same port and folder, signing with key; it forgets its tokens.
		/// </summary>
		public void Restart(RSACryptoServiceProvider key)
		{
			if (Server != null)
				Server.Dispose();
			Server = new SyncServer(Url, DataFolder, key);
			LANNERIX.Client.Sync.Data.Service.DefaultUrl = Url;
		}

		public static string NewPracticeKey()
		{
			return "T" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
		}

		public Certificate Install(string sPracticeKey)
		{
			Certificate cert = new Certificate(sPracticeKey);
			Assert.Equal(0, cert.InstallClientCertificate("admin", "secret"));
			return cert;
		}

		public void Add(string sPracticeKey, string sFolder, string sCode, CommandBase cb)
		{
			Add(sPracticeKey, sFolder, sCode, cb.Serialize());
		}

		public void Add(string sPracticeKey, string sFolder, string sCode, string sXml)
		{
			Directory.CreateDirectory(Path.Combine(DataFolder, sPracticeKey, sFolder));
			File.WriteAllText(Path.Combine(DataFolder, sPracticeKey, sFolder, sCode + ".xml"), sXml);
		}

		public string[] Results(string sPracticeKey, string sCode)
		{
			string sResults = Path.Combine(DataFolder, sPracticeKey, "Results");
			return Directory.Exists(sResults) ? Directory.GetFileSystemEntries(sResults, sCode + "-*").OrderBy(o => o).ToArray() : new string[0];
		}

		/// <summary>
		/// Waits for the result of a command and returns its file name and, for text, its content.
		/// </summary>
		public string WaitForResult(string sPracticeKey, string sCode)
		{
			string sFile = AppFolder.WaitFor(() => Results(sPracticeKey, sCode).FirstOrDefault(), "the result of " + sCode);
			return Path.GetFileName(sFile) + (sFile.EndsWith(".txt") ? ": " + File.ReadAllText(sFile) : "");
		}

		public void Dispose()
		{
			Server.Dispose();
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			foreach (string sPracticeKey in Directory.GetDirectories(DataFolder).Select(Path.GetFileName))
			{
				foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().ToList().Where(o => o.GetNameInfo(X509NameType.SimpleName, false) == sPracticeKey + ".sync.service.example"))
				{
					store.Remove(cert);
					CspParameters csp = new CspParameters { KeyContainerName = cert.GetCertHashString(), Flags = CspProviderFlags.UseMachineKeyStore };
					new RSACryptoServiceProvider(csp) { PersistKeyInCsp = false }.Clear();
				}
			}
			store.Close();
			Directory.Delete(DataFolder, true);
		}
	}

	/// <summary>
	/// The host of an application started in the test's own AppDomain; it keeps the entries.
	/// </summary>
	public class RecordingHost : IClientApplicationHost
	{
		public readonly ConcurrentQueue<string> Entries = new ConcurrentQueue<string>();

		public string EventLogSource
		{
			get { return "LANNERIX.Tests"; }
		}

		public void AddEntry(string sEntry)
		{
			Entries.Enqueue(sEntry);
		}

		public void AddEntry(string sEntry, EventLogEntryType elet)
		{
			Entries.Enqueue(sEntry);
		}

		public void ApplyUpdate(string sApplicationFolder, string sUnzipFolder, string sCurrentVersion, string sLatestVersion)
		{
			throw new NotSupportedException();
		}

		public string WaitForEntry(string sStart)
		{
			return AppFolder.WaitFor(() => Entries.FirstOrDefault(o => o.StartsWith(sStart)), sStart);
		}
	}
}
