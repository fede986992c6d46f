using System.ServiceProcess;
using System.Diagnostics;

namespace LANNERIX.Client.Host
{
    /// <summary>
    /// The interface for a Client Application Host.
    /// </summary>
    public interface IClientApplicationHost
    {
        /// <summary>
        /// The name of the event log source.
        /// </summary>
        string EventLogSource
        {
            // Clients can use this source name to write to the same log as the host, rather than
            // calling back through AddEntry for every entry.
            get;
        }

        /// <summary>
        /// Stores a new entry into the Service event log.
        /// </summary>
        /// <param name="sEntry">The entry to be stored.</param>
        void AddEntry(string sEntry);

        /// <summary>
        /// Stores a new entry into the Service event log.
        /// </summary>
        /// <param name="sEntry">The entry to be stored.</param>
        /// <param name="elet">The type of this entry.</param>
        void AddEntry(string sEntry, EventLogEntryType elet);

        /// <summary>
        /// Applies the latest update.
        /// </summary>
        /// <param name="sApplicationFolder">The path to the application.</param>
        /// <param name="sUnzipFolder">The path to where the update was unzipped.</param>
        /// <param name="sCurrentVersion">The current version.</param>
        /// <param name="sLatestVersion">The latest version.</param>
        void ApplyUpdate(string sApplicationFolder, string sUnzipFolder, string sCurrentVersion, string sLatestVersion);
    }
}
