/*
 * Holds one practice's client certificate and drives that practice's background work.
 * StartProcessing first pulls configuration from the web service, which sets the polling frequency
 * and fills the recurring task list from encrypted command text. It then builds and starts a
 * CommandProcessor and a TaskProcessor, which read those values back from this object.
 * InstallClientCertificate creates and registers a new self-signed certificate, and
 * GetCertificateToken requests a token with a request signed by the client key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using LANNERIX.Client.Common;
using LANNERIX.Client.Common.Security;
using LANNERIX.Client.Sync.Data;
using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Sync.Shared;
using LANNERIX.Client.Sync.Business.Properties;

namespace LANNERIX.Client.Sync.Business
{
	public class Certificate : LANNERIX.Client.Common.Certificate
	{
		/// <summary>
		/// Static, so one lock is shared by every instance, and it only guards the lazy creation of
		/// each instance's server certificate.
		/// </summary>
		private static readonly object _lock = new object();
		private X509Certificate2 _X509Certificate2;

		#region Overriden Properties
		public override string RootCommonName
		{
			get
			{
				return "sync.service.example";
			}
		}

		public override string ApplicationKey
		{
			get
			{
                return Application.ApplicationKey;
			}
		}
        #endregion

		public List<TaskInfo> TaskInfoList { get; private set; }
        public CommandProcessor CommandProcessor { get; private set; }
        public TaskProcessor TaskProcessor { get; private set; }
        /// <summary>
        /// Set from server configuration or by a polling-frequency command; CommandProcessor reads
        /// it when arming its timer and raises anything under one minute.
        /// </summary>
        public TimeSpan PollingFrequency { get; set; }

        public Certificate(string sPracticeKey) : base(sPracticeKey)
		{
		}

        /// <summary>
        /// Configuration must be fetched before the processors are built, because
        /// CommandProcessor.Start reads PollingFrequency. Each call replaces both processors, so
        /// the old ones have to be stopped first, as Application.LoadConfiguration does.
        /// </summary>
        public void StartProcessing(LANNERIX.Client.Host.IClientApplicationHost cah, Application app)
		{
			GetConfigurationFromServer(cah);

			CommandProcessor = new CommandProcessor(this);
			CommandProcessor.Start(cah, app);
            TaskProcessor = new TaskProcessor(this);
			TaskProcessor.Start(cah);
		}

		public void StopProcessing()
		{
			if (CommandProcessor != null)
				CommandProcessor.Stop();

			if (TaskProcessor != null)
				TaskProcessor.Stop();
		}

		private void GetConfigurationFromServer(LANNERIX.Client.Host.IClientApplicationHost cah)
		{
            // Defaults are set before the try, so any failure leaves a 20-minute frequency and an
            // empty task list; errors are only logged, never thrown.
            this.PollingFrequency = TimeSpan.FromMinutes(20);
			this.TaskInfoList = new List<TaskInfo>();

			try
			{
				ConfigurationResponse response;
				SecurityToken st = base.CurrentToken;
				using (LANNERIX.Client.Sync.Data.Service ws = new LANNERIX.Client.Sync.Data.Service())
				{
					// Locking the token makes sending its current use and recording the response's
					// index one step for all threads sharing this token.
					lock (st)
					{
						response = ws.GetConfiguration(new TokenUse(st.TokenUse));
						st.UpdateTokenUseIndex(response);
					}

					if (response.MethodStatus == MethodStatus.Success)
					{
						// Nothing from the response is applied until its signature checks out; a
						// failure throws into the catch below, which logs it.
						if (!base.VerifySignedData(response.UnsignedData, response.SignedData))
							throw new Exception("Verification failed");

						// Update the service URL and transfer to the other appdomains
						LANNERIX.Client.Sync.Data.Service.UpdateDefaultUrl(response.WebServiceUrl);

                        // The server value is taken as minutes, so 5 gives a five-minute interval.
                        this.PollingFrequency = TimeSpan.FromMinutes(response.PollingFrequency);

						// Load the task list information into the configuration
                        ClientPrivateKey clientPrivateKey = this.ClientPrivateKey;
                        // Each recurring command is decrypted with the client private key and
                        // deserialized; a command that is not a TaskBase throws on the cast,
                        // ending the loop with the tasks added so far kept.
                        foreach (CommandInfo ci in response.RecurringCommandList)
						{
                            this.TaskInfoList.Add(new TaskInfo
                            {
                                TaskCode = ci.CommandCode,
                                TaskBase = (TaskBase)CommandBase.Deserialize(clientPrivateKey.DecryptFromBase64(ci.CommandText))
                            });
						}
					}
					else
					{
						cah.AddEntry(string.Format("Configuration.InitializeFromServer: Status - {0}", response.MethodStatus));
					}
				}
			}
			catch (Exception ex)
			{
				cah.AddEntry(string.Format("Configuration.InitializeFromServer: Error - {0}", ex.ToString()));
			}
		}

		/// <summary>
		/// Creates a self-signed certificate valid from today for 100 years, with the practice key
		/// as the PFX password, and registers it with the server. It is only added to the store
		/// after a Success status whose data verifies against the embedded server certificate; any
		/// other status is returned as an int without touching the store.
		/// </summary>
		protected override int InstallClientCertificate(X509Store store, string sPracticeKey, string sOnlineID, string sPassword)
		{
			string sClientCommonName = base.GetClientCommonName(sPracticeKey);

            string sX500DistinguishedName = string.Format("CN={0}, OU=syncMD, O=Example Vendor", sClientCommonName);

            DateTime today = DateTime.Today;
            DateTime in100yrs = today.AddYears(100);
            byte[] rgbNewCertificatePfx = base.CreateSelfSignCertificatePfx(sX500DistinguishedName, today, in100yrs, sPracticeKey);

            // The key goes to the machine key set, stays exportable, and is persisted so it
            // remains available after this object is gone.
            X509Certificate2 clientCertificate2 = new X509Certificate2(
                rgbNewCertificatePfx, sPracticeKey,
                (X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
			ClientPrivateKey clientPrivateKey = new ClientPrivateKey(clientCertificate2);

            string sApplicationKey = Application.ApplicationKey;
            string sBusinessVersion = Configuration.BusinessVersion;
			string sCertificateKey = clientPrivateKey.CertificateKey;
			string sInstanceKey = Configuration.InstanceKey;
			string sOSVersion = Configuration.OSVersion;

			// The signature covers application, practice, certificate and instance keys in this
			// order.
			string sSignature64 = clientPrivateKey.GetSignature64(sApplicationKey, sPracticeKey, sCertificateKey, sInstanceKey);

			StatusResponse sr;
			using (LANNERIX.Client.Sync.Data.Service ws = new LANNERIX.Client.Sync.Data.Service())
			{
				sr = ws.InstallClientCertificate(sApplicationKey, sPracticeKey, sCertificateKey, rgbNewCertificatePfx, sOnlineID, sPassword, sInstanceKey, sBusinessVersion, sOSVersion, sSignature64);
			}

			CertificateStatus status = sr.CertificateStatus;
			if (status == CertificateStatus.Success)
			{
				if (!base.VerifySignedData(Resources.ServerCertificate, sr.UnsignedData, sr.SignedData))
					throw new Exception("The client certificate could not be verified");

				store.Open(OpenFlags.ReadWrite);
				store.Add(clientCertificate2);
			}

			return (int)status;
		}

		/// <summary>
		/// Built once from the embedded resource with double-checked locking: the outer test skips
		/// the lock after creation, and the inner test stops two threads from both creating it.
		/// </summary>
		public override X509Certificate2 ServerCertificate
		{
			get
			{
				if (_X509Certificate2 == null)
				{
					lock (_lock)
					{
						if (_X509Certificate2 == null)
							_X509Certificate2 = new X509Certificate2(Resources.ServerCertificate);
					}
				}

				return _X509Certificate2;
			}
		}

		public override ICertificateToken GetCertificateToken()
		{
            ClientPrivateKey clientPrivateKey = this.ClientPrivateKey;
            string sApplicationKey = Application.ApplicationKey;
			string sBusinessVersion = Configuration.BusinessVersion;
			string sPracticeKey = base.PracticeKey;
			string sCertificateKey = clientPrivateKey.CertificateKey;

            // Here the signed fields are application key, business version, practice key and
            // certificate key, matching the order of the web call; any status other than Success
            // throws with the status name.
            string sSignature64 = clientPrivateKey.GetSignature64(sApplicationKey, sBusinessVersion, sPracticeKey, sCertificateKey);

			CertificateTokenResponse ctr;
			using (LANNERIX.Client.Sync.Data.Service ws = new LANNERIX.Client.Sync.Data.Service())
			{
                ctr = ws.GetCertificateToken(sApplicationKey, sBusinessVersion, sPracticeKey, sCertificateKey, sSignature64);
			}

			// Check certificate status
			if (ctr.CertificateStatus != CertificateStatus.Success)
				throw new Exception(string.Format("Could not get the certificate token: {0}", ctr.CertificateStatus.ToString()));

			return ctr;
		}
	}
}
