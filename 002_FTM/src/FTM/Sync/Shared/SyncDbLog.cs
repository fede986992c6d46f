/*
 * Snapshots the sync database before or after a sync into the sync log zip, and keeps one
 * process-wide encrypted query log. LogSyncTables copies the database to a timestamped .sync file
 * in the shared temp folder. It stores that file in the zip under State_Before or State_After,
 * then deletes the copy.
 */
using FTM.Data.NextDB;
using FTM.Shared;
using FTM.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace FTM.Sync.Shared
{
	public class SyncDbLog
	{
		public enum State
		{
			BeforeSync,
			AfterSync
		}

        private static readonly Dictionary<State, string> ZipDirectories = new Dictionary<State, string>
        {
            { State.BeforeSync, "State_Before" },
            { State.AfterSync, "State_After" },
        };

		public static void LogSyncTables(State state, IFtmDatabaseNext dbNext, Guid ftmID)
		{
			if (dbNext == null)
			{
				return;
			}
			var fileLocation = GetFileLocation(state, ftmID);
			try
			{
				// A copy error is swallowed, and SaveToZip still runs on whatever is at that path.
				dbNext.CopySyncDbTo(fileLocation);
			}
			catch (Exception)
			{
			}
			SyncLog.SaveToZip(fileLocation, ZipDirectories[state]);
			try
			{
				FileUtils.Delete(fileLocation);
			}
			catch (Exception)
			{
			}
		}
		private static string GetFileLocation(State state, Guid ftmId)
		{
			string stateText = state.ToString();
			// The name joins the tree id, the state name and a local MM-dd-yyyy HHmmss time, so
			// two snapshots of one state taken within the same second share a name.
			string filename = string.Format("{0}_{1}_{2}.sync", ftmId.ToString(), stateText, DateTime.Now.ToString("MM-dd-yyyy HHmmss"));
			return Path.Combine(FileUtils.SharedTempDirectory, filename);
		}

		private static EncryptedLogQueue _queryLog = null;

		/// <summary>
		/// Creates the log only when the WriteQueryLog setting is on and no log exists yet. After
		/// that, every call returns the same log whatever ftmId is passed; with the setting off and
		/// no log, it returns null.
		/// </summary>
		public static ILogStream GetQueryLogStream(Guid ftmId)
		{
			if (InstallerLib.RegistryManager.Default.WriteQueryLog && _queryLog == null)
			{
				string fileName = string.Format(ftmId.ToString() + "_" + Guid.NewGuid().ToString() + ".ql", ftmId.ToString());
				_queryLog = new EncryptedLogQueue(Path.Combine(FileUtils.SharedTempDirectory, fileName));
			}
			return _queryLog;
		}

		/// <summary>
		/// Stop logging and close the query log
		/// </summary>
		/// <returns>File name of the query log or null if there wasn't one that was recording</returns>
		public static string StopLoggingQueries()
		{
			if (_queryLog == null)
			{
				return null;
			}
			string fileName = null;
			try
			{
				_queryLog.Stop();
				fileName = _queryLog.FileName;
				_queryLog.Dispose();
			}
			finally
			{
				// Cleared even when Stop or Dispose throws, so a later GetQueryLogStream can start
				// a new log.
				_queryLog = null;
			}
			return fileName;
		}

		/// <summary>
		/// Is a query log actively being written to?
		/// </summary>
		public static bool IsQueryLogCreated
		{
			get { return _queryLog != null; }
		}
	}
}
