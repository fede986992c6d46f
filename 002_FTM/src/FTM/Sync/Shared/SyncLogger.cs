/*
 * Gathers one session's log into a password-protected zip in the shared temp directory. Initialize
 * builds the ordinary-log, service-log and zip paths from the tree id, FTM id, sync type and start
 * time, or from a prefix. It may also prune old zips and add state-before snapshots, then starts a
 * LogQueue for service entries and sets _isLoaded. Ordinary entries are written at once, while
 * service entries reach SaveServiceLog through the queue. Both paths append to their XML file and
 * re-add it to the zip under _lockObject. CloseLog finishes both files, zips them with state-after
 * snapshots, renames the zip when an FtmId becomes known, stops the queue and clears _isLoaded,
 * after which every Add call is ignored.
 */
using Ionic.Zip;
using Ionic.Zlib;
using FTM.Data.NextDB;
using FTM.Shared;
using System.IO;
using System;
using InstallerLib;
using System.Linq;

namespace FTM.Sync.Shared
{
    public class SyncLogger
    {
        /// <summary>
        /// On Full syncs Initialize keeps this many of the newest zips for the FtmId; for example,
        /// with 17 matches the 2 oldest are deleted.
        /// </summary>
        public static int MaxNumberOfLogs = 15;

        /// <summary>
        /// Root name for ordinary log 
        /// </summary>
        internal string _ordinaryFileLocation;

        /// <summary>
        /// Root name for service log
        /// </summary>
        internal string _serviceFileLocation;

        /// <summary>
        /// Full path zip location
        /// </summary>
        internal string _zipLocation;
        /// <summary>
        /// SyncLog copies these four fields in before calling Initialize; they decide every file
        /// and zip name.
        /// </summary>
        internal long _lastTreeId = 0;
        internal SyncType _lastSyncType = SyncType.Undefined;
        internal DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        internal Guid _lastFtmId = Guid.Empty;

        /// <summary>
        /// When set, this is prepended to every directory used inside the zip.
        /// </summary>
        private string zipDirectoryPrefix = null;
        private bool _doCleanup;
        private bool _includeStateFiles;
        /// <summary>
        /// Created in Initialize and stopped in CloseLog.
        /// </summary>
        private LogQueue _queue;
        private readonly object _lockObject = new object();

        public const string StateBeforeString      = "State_Before";
        public const string StateAfterString       = "State_After";
        /// <summary>
        /// {0} is the tree id, FtmId or prefix and {1} is the start time as "MM-dd-yyyy HHmmss".
        /// </summary>
        public const string LogFileNameFormat      = "{0}_SyncLog_{1}.zip";
        /// <summary>
        /// The pruning step uses this pattern with the FtmId to find earlier zips.
        /// </summary>
        public const string FindLogFilePatternFormat = "{0}_SyncLog_*.zip";

        private SyncLogWriter _ordinaryLogWriter   = new SyncLogWriter();
        private SyncLogWriter _serviceLogWriter    = new SyncLogWriter();
        private string OrdinaryLogFileRoot         = "Log";
        private string ServiceLogFileRoot          = "ServiceLog";

        private bool _isLoaded = false;
        public bool IsLoaded { get { return _isLoaded; } }
        /// <summary>
        /// After CloseLog this returns the renamed path if RenameZip moved the zip.
        /// </summary>
        public string CurrentFilenameInZip()
        {
            return _zipLocation;
        }

        private SyncLogger()
        {}

        internal SyncLogger(string directoryPrefix, bool includeStateFiles = true, bool cleanupOldLogs = true)
        {
            zipDirectoryPrefix = directoryPrefix;
            _doCleanup = cleanupOldLogs;
            _includeStateFiles = includeStateFiles;
        }

        /// <summary>
        /// The finalizer is a no-op once CloseLog has cleared _isLoaded.
        /// </summary>
        ~SyncLogger()
        {
            CloseLog();
        }

        public void AddSyncLogEntry(FtmSyncLog log)
        {
            if (!_isLoaded) return;
            // this is a sync operation log - let's process it right away
            log.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SaveOrdinaryLog(log);
        }

        // Log a simple string
        public void AddSyncLogEntry(string message, FtmSyncState state = null)
        {
            if (!_isLoaded) return;

            FtmSyncLog log = new FtmSyncLog()
                {
                    Message = message,
                    FtmSyncState = state
                };
            AddSyncLogEntry(log);
        }

        public void AddSyncLogEntry(Exception ex, FtmSyncState state = null)
        {
            if (!_isLoaded) return;
            AddSyncLogEntry(ex, "Error", state);
        }

        public void AddSyncLogEntry(Exception ex, string message, FtmSyncState state = null)
        {
            if (!_isLoaded) return;
            // We need to log the exception. 
            FtmSyncLog log = new FtmSyncLog();
            log.FtmSyncState = state;
            log.Message = message;
            if (ex != null)
            {
                // Split the exception and filter out any empty records
                string[] errLines = ex.ToString().Split(new string[] { "\n" },StringSplitOptions.RemoveEmptyEntries);
                if (errLines.Count() > 0)
                {
                    log.Exception = errLines[0];
                    if (errLines.Count() > 1)
                    {
                        log.StackTrace = errLines.Skip(1).Take(errLines.Count() - 1).ToArray();
                    }
                }
            }
            AddSyncLogEntry(log);
        }

        /// <summary>
        /// Service entries are stamped now but written later, when the queue hands them to
        /// SaveServiceLog.
        /// </summary>
        public void AddServiceLogEntry(string message, FtmSyncState state = null)
        {
            if (!_isLoaded) return;
            FtmSyncLog log = new FtmSyncLog()
            {
                Message = message,
                FtmSyncState = state,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            if (_isLoaded)
                _queue.EnqueueLog(log);
        }

        /// <summary>
        /// The whole XML file is re-added to the zip after every entry, so the zip holds a copy
        /// that is current up to the last entry, minus the closing tags.
        /// </summary>
        private void SaveLogImpl(FtmSyncLog lastLogEntry, string fileLocation, SyncLogWriter logWriter)
        {
            lock (_lockObject)
            {
                // An entry that waited for the lock while the log closed would reopen and
                // truncate the closed file.
                if (!_isLoaded) return;
                logWriter.InitialiseWriting(lastLogEntry, fileLocation);
                AddToZip(fileLocation);
            }
        }

        private void SaveOrdinaryLog(FtmSyncLog lastLogEntry)
        {
            SaveLogImpl(lastLogEntry, _ordinaryFileLocation, _ordinaryLogWriter);
        }

        private void SaveServiceLog(FtmSyncLog lastLogEntry)
        {
            SaveLogImpl(lastLogEntry, _serviceFileLocation, _serviceLogWriter);
        }

        /// <summary>
        /// Missing files are skipped. With prefix "P" and directory "D" the entry goes under "P/D",
        /// and with an empty directory under "P". An existing entry of the same name is updated,
        /// otherwise it is added. Any failure is swallowed, so a failed add leaves the zip
        /// unchanged without notice.
        /// </summary>
        internal void AddToZip(string filePath, string zipDirectory = "")
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            try
            {
                if (!string.IsNullOrEmpty(zipDirectoryPrefix))
                {
                    zipDirectory = string.IsNullOrEmpty(zipDirectory) ? zipDirectoryPrefix : (zipDirectoryPrefix + "/" + zipDirectory);
                }

                using (var zip = new ZipFile(_zipLocation))
                {
                    zip.CompressionLevel = CompressionLevel.BestCompression;
                    // The password is set before the file is added, so the entry being written is
                    // encrypted with it.
                    zip.Password = NextDbUtil.GetB(1);
                    string fileCheck = Path.GetFileName(filePath);
                    if (!string.IsNullOrEmpty(zipDirectory))
                    {
                        fileCheck = zipDirectory + "/" + Path.GetFileName(filePath);
                    }

                    // The match is exact and case-sensitive and uses "/" as the separator, the
                    // same form fileCheck is built in.
                    if (zip.Entries.FirstOrDefault(e => e.FileName == fileCheck) != null)
                    {
                        zip.UpdateFile(filePath, zipDirectory);
                    }
                    else
                    {
                        zip.AddFile(filePath, zipDirectory);
                    }
                    
                    zip.Save();
                }
            }
            catch (Exception ex)
            {
                ;
            }
        }

        internal void RenameZip()
        {
            // if we didn't have ftmid
            // and we didn't have projectid passed so treeid is 0 because we don't know the project id till the end of the sync because it might change if it's a connected project
            // but now the sync is complete so the treeid is valid
            // we rename the zip to the right name
            if (_lastFtmId == Guid.Empty && _lastTreeId > 0
                && !string.IsNullOrEmpty(_zipLocation)
                && File.Exists(_zipLocation))
            {
                using (SyncProjects projects = new SyncProjects(false, false))
                {
                    var projectState = projects.FindProject(_lastTreeId);
                    if (projectState != null && projectState.FtmId != Guid.Empty)
                    {
                        try
                        {
                            string zipNewName = GetZipLocation(_lastTreeId, projectState.FtmId);
                            File.Move(_zipLocation, zipNewName);
                            _lastFtmId = projectState.FtmId;
                            _zipLocation = zipNewName;
                        }
                        catch (Exception ex)
                        {
                            ; // do nothing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The writers are closed before zipping so the final copies carry their closing tags, and
        /// the rename comes last so every add goes to the old path. The lock keeps any in-flight
        /// entry from writing during close, and SaveLogImpl checks _isLoaded again once it holds
        /// the lock.
        /// </summary>
        internal void CloseLog()
        {
            if (!_isLoaded) return;

            lock (_lockObject)
            {
                if (_serviceLogWriter.HasFileStream)
                {
                    _serviceLogWriter.CloseWriting();
                AddToZip(_serviceFileLocation);
                }
                if (_ordinaryLogWriter.HasFileStream)
                {
                    _ordinaryLogWriter.CloseWriting();
                AddToZip(_ordinaryFileLocation);
                }
                if (_includeStateFiles)
                {
                    this.AddToZip(SyncProjects.CurrentProjectsFilePath, StateAfterString);
                    this.AddToZip(SyncProjects.GlobalProjectsFilePath, StateAfterString);
                }

                RenameZip();

                _queue.Stop();
                _isLoaded = false;
            }
        }

        /// <summary>
        /// The tree id is used only when it is positive and no FtmId is known; otherwise the name
        /// uses the FtmId's string form.
        /// </summary>
        private string GetNamePrefix(long treeId, Guid ftmId)
        {
            string namePrefix;
            if (treeId > 0 && ftmId == Guid.Empty )
                namePrefix = treeId.ToString();
            else
                namePrefix = ftmId.ToString();
            return namePrefix;
        }

        private string GetZipLocation(long treeId, Guid ftmId)
        {
            string namePrefix = GetNamePrefix(treeId, ftmId);
            string fileName = String.Format(LogFileNameFormat,
                namePrefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"));

            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }
        private string GetZipLocation( string prefix )
        {
            string fileName = String.Format(LogFileNameFormat, prefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"));
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }
        private string GetFileLocation(long treeId, Guid ftmId, string nameRoot)
        {
            string namePrefix = GetNamePrefix(treeId, ftmId);
            // The name is "{prefix}_{type}_{root}_{time}.xml"; for example, tree 42 on an
            // Incremental sync gives "42_Incremental_Log_<time>.xml".
            string fileName = String.Format("{0}_{1}_{3}_{2}.xml",
               namePrefix, _lastSyncType, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"), nameRoot);
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }
        private string GetFileLocation(string prefix,  string nameRoot  )
        {
            // The name is "{prefix}_{root}_{time}.xml", with no sync type.
            string fileName = String.Format("{0}_{2}_{1}.xml", prefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"),
                nameRoot);
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }


        /// <summary>
        /// Initialize the logger for a project sync/create/open
        /// </summary>
        internal void Initialize()
        {
            _ordinaryFileLocation =  GetFileLocation( _lastTreeId, _lastFtmId, OrdinaryLogFileRoot);
            _serviceFileLocation = GetFileLocation( _lastTreeId, _lastFtmId, ServiceLogFileRoot);
            _zipLocation = GetZipLocation(_lastTreeId, _lastFtmId);

            // Pruning runs before this session's zip exists, so that zip is not counted. Matches
            // are sorted newest first by last write time, every one past MaxNumberOfLogs is
            // deleted, and individual delete failures are ignored.
            if (_doCleanup && this._lastSyncType == SyncType.Full)
            {
                try
                {
                    String searchPattern = string.Format(FindLogFilePatternFormat, this._lastFtmId.ToString());
                    var directory = new DirectoryInfo(FileUtils.SharedTempDirectory);
                    var fileInfos = directory.GetFileSystemInfos(searchPattern);
                    if (fileInfos != null && fileInfos.Length > MaxNumberOfLogs)
                    {
                        int fcount = 0;
                        var orderedFiles = fileInfos.OrderBy(f => f.LastWriteTimeUtc).Reverse();
                        foreach (var fileInfo in orderedFiles)
                        {
                            try
                            {
                                fcount++;
                                if (fcount > MaxNumberOfLogs)
                                    fileInfo.Delete();
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // The first AddToZip call here creates the session's zip.
            if (_includeStateFiles)
            {
                // State files prior to the sync. 
                this.AddToZip(SyncProjects.CurrentProjectsFilePath, StateBeforeString);
                this.AddToZip(SyncProjects.GlobalProjectsFilePath, StateBeforeString);
            }

            // The queue is created before _isLoaded is set, and entries that arrive before that
            // point are ignored.
            _queue = new LogQueue(SaveServiceLog);
            _isLoaded = true;
        }
        /// <summary>
        /// The prefix variant skips pruning and state-before snapshots; CloseLog still adds the
        /// state-after files when _includeStateFiles is set.
        /// </summary>
        internal void Initialize( string prefix )
        {
            _ordinaryFileLocation = GetFileLocation(prefix, OrdinaryLogFileRoot);
            _serviceFileLocation = GetFileLocation(prefix, ServiceLogFileRoot);
            _zipLocation = GetZipLocation(prefix);
            _queue = new LogQueue(SaveServiceLog);
            _isLoaded = true;
        }


    }
}
