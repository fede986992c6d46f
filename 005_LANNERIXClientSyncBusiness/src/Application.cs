/*
 * Runs the per-practice sync work inside a host. Start forces TLS 1.2 for web calls, keeps the
 * host, refills the shared Certificate.CurrentList with one Certificate per configured practice
 * key, then calls LoadConfiguration. LoadConfiguration, under a static lock, stops every
 * certificate's processors and starts them again, while Stop only halts them.
 */
using System;
using LANNERIX.Client.Common;
using LANNERIX.Client.Common.Security;
using LANNERIX.Client.Host;
using LANNERIX.Client.Sync.Data;
using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Sync.Shared;

namespace LANNERIX.Client.Sync.Business
{
	public class Application : MarshalByRefObject, IClientApplication
	{
		#region Properties and Variables
		static readonly object _lock = new object();

		IClientApplicationHost _ClientApplicationHost;

		public static string ApplicationKey
		{
			get
			{
				return Properties.Settings.Default.ApplicationKey;
			}
		}
		#endregion

		#region Initialize service Methods
		/// <summary>
		/// Returning null gives this remoted object an unlimited lease, so it is not released while
		/// other app domains still hold it.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
        #endregion

		#region IClientApplication Methods
		public void Start(IClientApplicationHost cah)
		{
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            _ClientApplicationHost = cah;

			// Initialize the certificate cache
			Certificate.CurrentList.Clear();

			foreach (string sPracticeKey in Configuration.PracticeKeys)
			{
				Certificate.CurrentList.Add(new Certificate(sPracticeKey));
			}

			LoadConfiguration();
		}

		public void Stop()
		{
			foreach (Certificate cert in Certificate.CurrentList)
				cert.StopProcessing();
		}
		#endregion

		#region Operation Methods
		public void LoadConfiguration()
		{
			lock (_lock)
			{
				Stop();

				foreach (Certificate cert in Certificate.CurrentList)
					cert.StartProcessing(_ClientApplicationHost, this);
			}
		}
		#endregion
	}
}
