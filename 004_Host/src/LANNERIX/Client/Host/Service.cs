using System;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;

namespace LANNERIX.Client.Host
{
    /// <summary>
    /// Provides the underlying framework for hosting a Client Application.
    /// </summary>
    public abstract class Service : ServiceBase, IClientApplicationHost
    {
        /// <summary>
        /// Holds all necessary information for applying an update.
        /// </summary>
        private class ApplyUpdateInfo
        {
            /// <summary>
            /// Gets or sets the application folder.
            /// </summary>
            public string ApplicationFolder
            {
                // Set once by ApplyUpdate before the thread starts and then only read, so the
                // update thread and the caller never write it at the same time.
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the unzipped update folder.
            /// </summary>
            public string UnzipFolder
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the current version.
            /// </summary>
            public string CurrentVersion
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the latest version.
            /// </summary>
            public string LatestVersion
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Both fields are null whenever the client is not running; OnStart and OnStop use null to
        /// decide whether to create or tear down.
        /// </summary>
        AppDomain _AppDomain = null;
        IClientApplication _ClientApplication = null;

        /// <summary>
        /// Gets the singleton instance of the service.
        /// </summary>
        public abstract Service Default
        {
            // AddEntry and DebugStart always go through this instance, not through this.
            get;
        }

        /// <summary>
        /// Creates a new Client Application instance.
        /// </summary>
        /// <param name="ad">The AppDomain in which the Client Application is executing.</param>
        /// <returns>A new Client Application instance.</returns>
        protected abstract IClientApplication CreateClientApplication(AppDomain ad);

        /// <summary>
        /// Initializes the lifetime service.
        /// </summary>
        /// <returns>Returns null for an infinite lifetime.</returns>
        public override object InitializeLifetimeService()
        {
            /* Indefinite lifetime */
            return null;
        }

        /// <summary>
        /// Gets the event log source.
        /// </summary>
        public virtual string EventLogSource
        {
            get
            {
                // Reads the source from this instance's EventLog, while AddEntry writes through
                // Default, so an override of Default that returns another instance can make the
                // two differ.
                return this.EventLog.Source;
            }
        }
        
        /// <summary>Stores a new entry into the Service event log.</summary>
        /// <param name="sEntry">The entry to be stored.</param>
        public virtual void AddEntry(string sEntry)
        {
            // EventLog.WriteEntry can throw, for example when the source is not registered or the
            // log is full; every exception is swallowed so logging never ends the service or the
            // update thread.
            try
            {
                /* Don't let the entry failing stop the service */
                Default.EventLog.WriteEntry(sEntry);
            }
            catch
            {
            }
        }

        /// <summary>Stores a new entry into the Service event log.</summary>
        /// <param name="sEntry">The entry to be stored.</param>
        /// <param name="elet">The type of this entry.</param>
        public virtual void AddEntry(string sEntry, EventLogEntryType elet)
        {
            // Same rule as the single-argument overload: a failed write is dropped silently rather
            // than thrown.
            try
            {
                /* Don't let the entry failing stop the service */
                Default.EventLog.WriteEntry(sEntry, elet);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the latest update.
        /// </summary>
        /// <param name="sApplicationFolder">The path to the application.</param>
        /// <param name="sUnzipFolder">The path to where the update was unzipped.</param>
        /// <param name="sCurrentVersion">The current version.</param>
        /// <param name="sLatestVersion">The latest version.</param>
        public virtual void ApplyUpdate(string sApplicationFolder, string sUnzipFolder, string sCurrentVersion, string sLatestVersion)
        {
            /* Build our apply update information object */
            ApplyUpdateInfo aui = new ApplyUpdateInfo();
            // The thread start method takes a single object, so the four arguments are bundled
            // into one ApplyUpdateInfo.
            aui.ApplicationFolder = sApplicationFolder;
            aui.UnzipFolder = sUnzipFolder;
            aui.CurrentVersion = sCurrentVersion;
            aui.LatestVersion = sLatestVersion;

            /* Create a new thread for handling the update */
            System.Threading.Thread t = new System.Threading.Thread(ApplyUpdateThread);
            // Starts a foreground thread, so ApplyUpdate returns before any file is touched and
            // the caller gets no failure; errors only reach the event log.
            t.Start(aui);
        }

        /// <summary>
        /// Applies an update on a separate thread.
        /// </summary>
        /// <param name="o">The thread arguments.</param>
        private void ApplyUpdateThread(Object o)
        {
            // A failure at any step leaves the earlier steps in place. If copying fails after
            // OnStop, the client stays stopped, its domain stays unloaded and the download stays
            // on disk.
            try
            {
                /* Cast for easy access */
                ApplyUpdateInfo aui = (ApplyUpdateInfo)o;

                /* Create an archive */
                CreateArchive(aui);

                /* Shut down the existing */
                this.OnStop();

                /* Update the new files */
                CopyUpdatedFiles(aui);

                /* Restart hosting with the new files */
                this.OnStart(new string[0]);

                /* Cleanup the download */
                CleanupDownload(aui);
            }
            catch (Exception ex)
            {
                /* Otherwise an unhandled exception will stop the service */
                AddEntry(String.Format("The following error occurred when applying a new update: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Creates an archive of the current version.
        /// </summary>
        /// <param name="aui">The Apply Update Info object.</param>
        private void CreateArchive(ApplyUpdateInfo aui)
        {
            /* Build archive folder path */
            String sArchiveFolder = Path.Combine(Path.Combine(aui.ApplicationFolder, "Archive"), aui.CurrentVersion.Replace(".", "_"));

            /* Create the archive directory if it doesn't exist */
            Directory.CreateDirectory(sArchiveFolder);

            /* Archive all of the existing files */
            foreach (String sFile in Directory.GetFiles(aui.ApplicationFolder))
            {
                /* Get the individual file name */
                String sFileName = Path.GetFileName(sFile);

                /* Build the destination file name */
                String sDestFile = Path.Combine(sArchiveFolder, sFileName);

                /* Copy the file to the archive folder */
                File.Copy(sFile, sDestFile, true);
            }
        }

        /// <summary>
        /// Copies all updated files to the application folder.
        /// </summary>
        /// <param name="aui">The Apply Update Info object.</param>
        private void CopyUpdatedFiles(ApplyUpdateInfo aui)
        {
            /* Copy all the new files over */
            foreach (String sFile in Directory.GetFiles(aui.UnzipFolder))
            {
                /* Get the individual file name */
                String sFileName = Path.GetFileName(sFile);

                /* Build the destination file name */
                String sDestFile = Path.Combine(aui.ApplicationFolder, sFileName);

                /* Copy the file to the application folder */
                File.Copy(sFile, sDestFile, true);
            }
        }

        /// <summary>
        /// Cleans up the download folder.
        /// </summary>
        /// <param name="aui">The Apply Update Info object.</param>
        private void CleanupDownload(ApplyUpdateInfo aui)
        {
            /* Make sure we have a download to cleanup */
            if (Directory.Exists(aui.UnzipFolder))
            {
                /* Remove all files */
                foreach (String sFile in Directory.GetFiles(aui.UnzipFolder))
                {
                    /* Delete the download file */
                    File.Delete(sFile);
                }

                /* And remove the folder */
                Directory.Delete(aui.UnzipFolder);
            }
        }

        /// <summary>
        /// Runs when the service starts.
        /// </summary>
        /// <param name="args">Arguments for the start.</param>
        protected override void OnStart(string[] args)
        {
            /* Start a new app domain if we haven't already */
            if (_AppDomain == null)
            {
                /* Build our new domain setup object */
                AppDomainSetup adSetup = new AppDomainSetup();
                // Lets the new domain probe the service's own base directory for assemblies, so
                // the client's assemblies resolve from there.
                adSetup.PrivateBinPath = AppDomain.CurrentDomain.BaseDirectory;
                adSetup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                adSetup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

                /* Create a new AppDomain object */
                _AppDomain = AppDomain.CreateDomain("ClientApplication", null, adSetup);
            }

            /* Create a new managed object if we haven't already */
            if (_ClientApplication == null)
            {
                /* Create the object in the new app domain */
                _ClientApplication = CreateClientApplication(_AppDomain);
            }

            /* Pass execution onto the managed object */
            _ClientApplication.Start(this);

            /* Do whatever base service does */
            base.OnStart(args);
        }

        /// <summary>
        /// Runs when the service stops.
        /// </summary>
        protected override void OnStop()
        {
            /* Pass execution onto the managed object */
            if (_ClientApplication != null)
            {
                _ClientApplication.Stop();
                // Cleared so OnStart creates a new instance in the new domain; the old proxy would
                // point into the unloaded domain.
                _ClientApplication = null;
            }

            /* Unload the current app domain */
            if (_AppDomain != null)
            {
                // Unloading the domain releases the client's assemblies loaded in it, which the
                // update needs before CopyUpdatedFiles can overwrite those files in the
                // application folder.
                AppDomain.Unload(_AppDomain);
                // Cleared so the next OnStart builds a fresh domain that loads the newly copied
                // files instead of reusing the unloaded one.
                _AppDomain = null;
            }

            /* Do whatever base service does */
            base.OnStop();
        }

        /// <summary>
        /// Call the OnStart method without controlled service execution.
        /// </summary>
        public void DebugStart()
        {
            // Runs OnStart on Default, not on this instance, so a debug run and the service share
            // the same domain and client fields.
            Default.OnStart(new string[0]);
        }
    }
}
