/*
 * A static facade over a single SyncLogger. The CreateSyncLog and CreateMessageLog methods record
 * the session's sync type, start time, FTM id, tree id or prefix in static fields. Initialize then
 * closes any current logger and builds a new one from those fields. The AddLogEntry methods and
 * SaveToZip forward to the logger and do nothing while no session is open. Close finishes the
 * logger, reports its zip path, deletes the loose XML files and drops the logger.
 */
using Ionic.Zip;
using Ionic.Zlib;
using FTM.Data.NextDB;
using FTM.Shared;
using System;
using InstallerLib;

namespace FTM.Sync.Shared
{
    public partial class SyncLog
    {
        /// <summary>
        /// This holds the Unix epoch until a Create call sets it; it is copied into each new
        /// logger, which uses it in file and zip names.
        /// </summary>
        protected static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        protected static long _lastTreeId = 0;
        protected static Guid _lastFtmId = Guid.Empty;
        protected static SyncType _lastSyncType = SyncType.Undefined;
        /// <summary>
        /// A non-empty prefix makes Initialize use prefix-based naming; the CreateSyncLog overloads
        /// reset it to null.
        /// </summary>
        protected static string _lastPrefix = null;
        private static SyncLogger _syncLogger;

        public static bool IsLoaded
        {
            // True only between the logger's Initialize and its CloseLog.
            get { return _syncLogger != null && _syncLogger.IsLoaded; }
        }
        public DateTime LogStartTime { get { return _lastSyncStart; } }
       
        /// <summary>
        /// The fields are copied before Initialize runs, because the logger builds its file and zip
        /// names from them. The arguments give no zip directory prefix, include state files and
        /// prune old logs.
        /// </summary>
        private static void Initialize()
        {
            if (_syncLogger != null) _syncLogger.CloseLog();

            _syncLogger = new SyncLogger(null, true, true);
            _syncLogger._lastFtmId = _lastFtmId;
            _syncLogger._lastSyncStart = _lastSyncStart;
            _syncLogger._lastTreeId = _lastTreeId;
            _syncLogger._lastSyncType = _lastSyncType;
            if (string.IsNullOrEmpty(_lastPrefix))
                _syncLogger.Initialize();
            else
                _syncLogger.Initialize(_lastPrefix);
        }

        /// <summary>
        /// This overload does not touch _lastTreeId, so the tree id set by an earlier call stays in
        /// effect for naming.
        /// </summary>
        public static void CreateSyncLog(Guid ftmId, DateTime startTime, SyncType syncType)
        {
            _lastSyncType = syncType;
            _lastSyncStart = startTime;
            _lastFtmId = ftmId;
            _lastPrefix = null;
            Initialize();
        }
        /// <summary>
        /// Every call starts a new session now, so file and zip names of an earlier session with
        /// the same FtmId are not reused.
        /// </summary>
        public static void CreateSyncLog(Guid ftmId, SyncType syncType)
        {
            _lastSyncType = syncType;
            _lastFtmId = ftmId;
            _lastSyncStart = DateTime.Now;
            _lastPrefix = null;
            Initialize();
        }
        /// <summary>
        /// The FtmId is cleared, so names use the tree id; RenameZip can switch the zip to an FtmId
        /// name at close.
        /// </summary>
        public static void CreateSyncLog(long treeId)
        {
            _lastSyncType = SyncType.Incremental;
            _lastTreeId = treeId;
            _lastSyncStart = DateTime.Now;
            _lastFtmId = Guid.Empty;
            _lastPrefix = null;
            Initialize();
        }

		/// <summary>
		/// Tree id 0 means RenameZip never runs for this log, and the prefix path skips pruning and
		/// state-before files.
		/// </summary>
		public static void CreateMessageLog(string prefix) 
		{
			_lastPrefix = prefix;
			_lastSyncStart = DateTime.Now;
			_lastFtmId = Guid.Empty;
			_lastTreeId = 0;
			Initialize();
		}
		public static void Close()
        {
            string zipFilename;
            Close(out zipFilename);
        }
        /// <summary>
        /// CloseLog runs first so the XML files are complete and zipped before the loose copies are
        /// deleted. The zip path is read after it so that any rename is reflected. With no logger
        /// the path is an empty string.
        /// </summary>
        public static void Close(out string finalZipLocation)
        {
            if (_syncLogger != null)
            {
                _syncLogger.CloseLog();
                finalZipLocation = _syncLogger.CurrentFilenameInZip();
                try
                {
                    FileUtils.Delete(_syncLogger._ordinaryFileLocation);
                    FileUtils.Delete(_syncLogger._serviceFileLocation);
                }
                catch { }
                _syncLogger = null;
            }
            else
            {
                finalZipLocation = string.Empty;
            }
        }

        /// <summary>
        /// Save the file into the existing zip 
        /// </summary>
        /// <param name="filePath"></param>
        public static void SaveToZip(string filePath, string zipDirectory = "")
        {
            if (_syncLogger != null)
            {
                _syncLogger.AddToZip(filePath, zipDirectory);
            }
        }

        public static void AddLogEntry(FtmSyncLog log)
        {
            if (_syncLogger != null)
                _syncLogger.AddSyncLogEntry(log);
        }

        public static void AddLogEntry(string message, FtmSyncState state = null)
        {
            if (_syncLogger != null)
                _syncLogger.AddSyncLogEntry(message, state);
        }

        public static void AddLogEntry(Exception ex, FtmSyncState state = null)
        {
            if (_syncLogger != null)
                _syncLogger.AddSyncLogEntry(ex, state);
        }

        public static void AddLogEntry(Exception ex, string message, FtmSyncState state = null)
        {
            if (_syncLogger != null)
                _syncLogger.AddSyncLogEntry(ex, message, state);
        }

        public static void AddServiceLogEntry(string message, FtmSyncState state = null)
        {
            // Service entries are only recorded when the registry's verbose-log flag is set, and
            // the logger queues them instead of writing them at once.
            if (_syncLogger != null && RegistryManager.Default.WriteVerboseLog)
                _syncLogger.AddServiceLogEntry(message, state);
        }

        public static string GetLogFilenameInZip()
        {
            if (_syncLogger != null)
                return _syncLogger.CurrentFilenameInZip();
            return string.Empty;
        }
    }
}
