using System;
using System.Collections.Generic;
using FTM.Data.NextDB;
using System.IO;
using Ionic.Zip;
using FTM.Shared;
using FTM.Shared.Logging;
using InstallerLib;

namespace FTM.Sync.Shared
{
    public class SyncDbLog
    {
        private static EncryptedLogQueue _queryLog;
        public enum State { BeforeSync, AfterSync }
        static readonly Dictionary<State, string> ZipDirectories = new Dictionary<State, string> { { State.BeforeSync, "State_Before" }, { State.AfterSync, "State_After" } };

        /// <summary>
        /// Saves a copy of the sync database into the zip folder for the given state, then removes
        /// the loose copy.
        /// </summary>
        public static void LogSyncTables( State state, IFtmDatabaseNext dbNext, Guid ftmID)
        {
            if (dbNext == null) return;

            string filePath = GetFileLocation(state, ftmID);
            try
            {
                // A failed copy is ignored, and the zip step below still runs with whatever is at
                // that path.
                dbNext.CopySyncDbTo(filePath);
            }
            catch (Exception)
            {
            }
            SyncLog.SaveToZip(filePath, ZipDirectories[state]);

            try
            {
                //delete file from snapshot folder
                FileUtils.Delete(filePath);
            }
            catch (Exception)
            {
            }
        }

        static string GetFileLocation(State state, Guid ftmId)
        {
            string fileName = state.ToString();

            // The timestamp is at one-second resolution, so two snapshots of the same state within
            // one second share a name.
            string myWebFileName = string.Format("{0}_{1}_{2}.sync", ftmId.ToString(), fileName, DateTime.Now.ToString("MM-dd-yyyy HHmmss"));
            return Path.Combine(FileUtils.SharedTempDirectory, myWebFileName);
        }

        /// <summary>
        /// Creates at most one query log per process, and only when the registry setting is on; it
        /// returns null otherwise.
        /// </summary>
        public static ILogStream GetQueryLogStream(Guid ftmId)
        {
            if (RegistryManager.Default.WriteQueryLog && _queryLog == null)
            {
                // The name is "<ftmId>_<new guid>.ql"; the format call has no placeholders, so its
                // argument is not used.
                string filename = String.Format(ftmId.ToString() + "_" + Guid.NewGuid().ToString() + ".ql", ftmId.ToString());

                _queryLog = new EncryptedLogQueue(Path.Combine(FileUtils.SharedTempDirectory, filename));
            }
            return _queryLog;
        }

        /// <summary>
        /// Stop logging and close the query log
        /// </summary>
        /// <returns>File name of the query log or null if there wasn't one that was recording</returns>
        public static string StopLoggingQueries()
        {
            // Returns null when no log is running.
            if (_queryLog == null) return null;

            string fileName = null;
            try
            {
                _queryLog.Stop();
                fileName = _queryLog.FileName;
                _queryLog.Dispose();
            }
            finally
            {
                // Cleared even when stopping throws, so a later call can start a new log.
                _queryLog = null;
            }

            return fileName;
        }

        /// <summary>
        /// Is a query log actively being written to?
        /// </summary>
        public static bool IsQueryLogCreated
        {
            get
            {
                return _queryLog != null;
            }
        }
    }
}
