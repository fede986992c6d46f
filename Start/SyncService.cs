using System;
using System.ServiceProcess;
using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Business;
using Mono.Unix;
using Mono.Unix.Native;

namespace LANNERIX.Client.Sync.Host
{
	/// <summary>
	/// Starts the sync client: with no argument as a Windows service; with "console" through
	/// DebugStart until Ctrl+C or SIGTERM; with "install OnlineID Password" it installs a client
	/// certificate for each configured practice key and prints the status the server answered.
	/// </summary>
	public class SyncService : Service
	{
		private static readonly SyncService _Default = new SyncService();

		public SyncService()
		{
			ServiceName = "LANNERIX.Client.Sync";
		}

		public override Service Default
		{
			get { return _Default; }
		}

		protected override IClientApplication CreateClientApplication(AppDomain ad)
		{
			return (IClientApplication)ad.CreateInstanceAndUnwrap(typeof(Application).Assembly.FullName, typeof(Application).FullName);
		}

		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				ServiceBase.Run(_Default);
			}
			else if (args[0] == "install")
			{
				foreach (string sPracticeKey in Configuration.PracticeKeys)
					Console.WriteLine("{0}: {1}", sPracticeKey, (LANNERIX.Client.Sync.Data.SyncWS.CertificateStatus)new Certificate(sPracticeKey).InstallClientCertificate(args[1], args[2]));
			}
			else
			{
				_Default.DebugStart();
				UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
				_Default.Stop();
			}
		}
	}
}
