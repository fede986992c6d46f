using Ionic.Zip;
using Ionic.Zlib;
using FTM.Data.NextDB;
using FTM.Shared;
using System.IO;
using System;
using InstallerLib;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Static front for media-sync logs, one logger at a time. It reuses SyncLogger but with its
    /// own zip and file names.
    /// </summary>
    public class MediaSyncLog
    {
        private static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static Guid _lastFtmId = Guid.Empty;
        private static SyncLogger _syncLogger;

        public bool IsLoaded
        {
            get { return _syncLogger != null && _syncLogger.IsLoaded; }
        }
        public DateTime LogStartTime { get { return _lastSyncStart; } }

        private static void Initialize()
        {
            //close current one
            Close();

            // The directory prefix is the start time, so each run's files sit in their own folder
            // inside the shared zip. No state files are added and old zips are not pruned.
            _syncLogger = new SyncLogger(
                _lastSyncStart.ToString("yyyyMMdd HHmmss"),
                false,
                false);
            _syncLogger._lastFtmId = _lastFtmId;
            _syncLogger._lastSyncStart =  _lastSyncStart;
            _syncLogger._lastTreeId = 0;
            _syncLogger._lastSyncType = SyncType.MediaSync;
            // Initialize computes the standard names. The next two lines then replace them, so
            // there is one zip per FtmId across all runs.
            _syncLogger.Initialize();
            _syncLogger._ordinaryFileLocation = GetFileLocation();
            _syncLogger._zipLocation = GetZipLocation();
        }

        private static string GetZipLocation()
        {
            string fileName;
            fileName = String.Format("{0}_{1}.zip",
                _lastFtmId.ToString(),
                "SyncMediaLog");

            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }
        private static string GetFileLocation()
        {
            string fileName = String.Format("_{0}_{2}_{1}.xml",
                    _lastFtmId.ToString(),
                    _lastSyncStart.ToString("MM-dd-yyyy HHmmss"),
                  "MediaLog");
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }

        public static void CreateMediaSyncLog(Guid ftmId, long logStartTicks = 0)
        {
            _lastFtmId = ftmId;
            // A value of 0 means now. Passing earlier ticks reopens a run under the same start
            // time, so its folder and file names match.
            _lastSyncStart = logStartTicks > 0 ? new DateTime(logStartTicks) : DateTime.Now;
            Initialize();
        }
        public static void Close()
        {
            string zipFilename;
            Close(out zipFilename);
        }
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
            else
            {
                // With no open logger, one is recreated for the last run just to add the file,
                // then closed again.
                CreateMediaSyncLog(_lastFtmId, _lastSyncStart.Ticks);
                if (_syncLogger != null)
                {
                    _syncLogger.AddToZip(filePath, zipDirectory);
                }
                MediaSyncLog.Close();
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
    }
}
