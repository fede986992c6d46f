/*
 * Records sync activity as XML log files in the shared temp directory and keeps them bundled in
 * one password-protected zip per session. SyncLogger holds one session. Its Initialize derives the
 * file and zip paths from the tree id, ftm id, sync type and start time (or from a prefix), may
 * prune old zips and snapshots the project files. Each entry is written to XML and the XML is
 * re-zipped, and CloseLog finishes the files, snapshots state again and may rename the zip.
 * SyncLog and SyncMQTTLog are static facades that each own one SyncLogger at a time. They copy
 * their session values into it before Initialize and delete the loose XML after closing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using FTM.Sync.Data;
using Ionic.Zip;
using FTM.Shared;
using InstallerLib;
using FTM.Data.NextDB;
using System.Collections.Concurrent;

namespace FTM.Sync.Shared
{
    //class to take care of log related stuff.
    public class SyncLogger
    {
        /// <summary>
        /// Upper bound on session zips kept per ftm id when Initialize prunes. Because it is public
        /// and static, a change applies to every logger initialized afterwards.
        /// </summary>
        public static int MaxNumberOfLogs = 15;
        private SyncLogger() { }
        /// <summary>
        /// Session identity fields, written by the facades before Initialize runs. Every path is
        /// computed from them there, so they must be set first. A tree id above zero with an empty
        /// ftm id makes files be named by the tree id.
        /// </summary>
        internal long _lastTreeId;

        internal SyncType _lastSyncType;
        internal DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        internal Guid _lastFtmId = Guid.Empty;
        /// <summary>
        /// Folder inside the archive that AddToZip puts entries under. When it is null or empty,
        /// entries go at the archive root; both facades pass null.
        /// </summary>
        private string zipDirectoryPrefix;
        private bool _doCleanup;
        private bool _includeStateFiles;
        /// <summary>
        /// Built in Initialize with SaveServiceLog as its handler. Service entries pass through it
        /// rather than being written directly, and CloseLog stops it.
        /// </summary>
        private LogQueue _queue;

        #region State Folders
        /// <summary>
        /// Zip folders for project-file snapshots, taken at Initialize (before) and at CloseLog
        /// (after), when _includeStateFiles is set.
        /// </summary>
        public const string StateBeforeString = "State_Before";
        public const string StateAfterString = "State_After";
        /// <summary>
        /// Example: prefix 42 gives 42_SyncLog_&lt;start&gt;.zip. The find pattern puts a wildcard
        /// in place of the start so Initialize can list every zip for one id.
        /// </summary>
        public const string LogFileNameFormat = "{0}_SyncLog_{1}.zip";
        public const string FindLogFilePatternFormat = "{0}_SyncLog_*.zip";

        /// <summary>
        /// True only between Initialize and CloseLog. Every entry method returns early when it is
        /// false, so entries made before Initialize or after closing are dropped.
        /// </summary>
        private bool _isLoaded;
        public bool IsLoaded { get { return _isLoaded; } }

        #endregion

        #region File locations
        /// <summary>
        /// Returns the path of the zip archive itself, not a name inside it. After CloseLog this is
        /// the path after any RenameZip move.
        /// </summary>
        public string CurrentFilenameInZip()
        {
            return _zipLocation;
        }

        internal string _ordinaryFileLocation;
        internal string _serviceFileLocation;
        internal string _zipLocation;

        /// <summary>
        /// Serializes log writes against CloseLog, so a close cannot slip in between writing an
        /// entry and zipping its file.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Each writer owns the stream for one XML file. HasFileStream tells CloseLog which writers
        /// were actually used.
        /// </summary>
        private SyncLogWriter _ordinaryLogWriter = new SyncLogWriter();
        private SyncLogWriter _serviceLogWriter = new SyncLogWriter();

        private string OrdinaryLogFileRoot = "Log";
        private string ServiceLogFileRoot = "ServiceLog";
        #endregion

        /// <summary>
        /// Only records options; no paths exist until Initialize. includeStateFiles and
        /// cleanupOldLogs take effect only in the parameterless Initialize.
        /// </summary>
        internal SyncLogger(string directoryPrefix, bool includeStateFiles = true, bool cleanupOldLogs = true)
        {
            zipDirectoryPrefix = directoryPrefix;
            _doCleanup = cleanupOldLogs;
            _includeStateFiles = includeStateFiles;
        }

        ~SyncLogger()
        {
            CloseLog();
        }

        #region Save Functionality
        public void AddSyncLogEntry(FtmSyncLog log)
        {
            if (!_isLoaded) return;
            // Stamps local time as text, replacing any Time the caller set, then writes through
            // the ordinary writer.
            log.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SaveOrdinaryLog(log);
        }
        public void AddSyncLogEntry(string message, FtmSyncState state = null)
        {
            if (!_isLoaded) return;
            var log = new FtmSyncLog
            {
                Message = message,
                FtmSyncState = state,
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
            var log = new FtmSyncLog();
            log.FtmSyncState = state;
            log.Message = message;

            if (ex != null)
            {
                // Splits the exception text on newlines. Example: IOException: x, at A, at B on
                // three lines gives Exception IOException: x and a two-item StackTrace. A one-line
                // text leaves StackTrace unset, and a null ex logs only the message.
                var explodedStrings = ex.ToString().Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (explodedStrings.Count() > 0)
                {
                    log.Exception = explodedStrings[0];
                    if (explodedStrings.Count() > 1)
                        log.StackTrace = explodedStrings.Skip(1).Take(explodedStrings.Count() - 1).ToArray();
                }
            }
            AddSyncLogEntry(log);
        }
        public void AddServiceLogEntry(string message, FtmSyncState state = null)
        {
            if (!_isLoaded) return;
            // Stamped here because the entry is written later, when the queue hands it to
            // SaveServiceLog, which writes the service XML.
            var log = new FtmSyncLog
            {
                Message = message,
                FtmSyncState = state,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            if (_isLoaded)
                _queue.EnqueueLog(log);
        }
        #endregion

        /// <summary>
        /// _isLoaded is checked once outside the lock for a cheap exit and again inside, because
        /// CloseLog may have finished while this call waited. After writing, the whole XML file is
        /// re-zipped, so the archive is current after every entry.
        /// </summary>
        private void SaveLogImpl(FtmSyncLog lastLogEntry, string fileLocation, SyncLogWriter logWriter)
        {
            if (!_isLoaded) return;
            lock (_lockObject)
            {
                if (!_isLoaded) return;
                logWriter.InitialiseWriting(lastLogEntry, fileLocation);

                //This will happen a lot and add to the zip each one that happens?  Not sure if this is flooding the zip.  Add on close?
                AddToZip(fileLocation, "");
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
        internal void AddToZip(string filePath, string zipDirectory = "")
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;//nothing to add if there's nothing there

            try
            {
                if (!string.IsNullOrEmpty(zipDirectoryPrefix))
                    zipDirectory = (string.IsNullOrEmpty(zipDirectory) ? zipDirectoryPrefix : zipDirectoryPrefix + "/" + zipDirectory);
                //Create the file and add to it. (Do we really need to add entry then delete after?
                using (var zip = new ZipFile(_zipLocation))
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                    zip.Password = NextDbUtil.GetC(0);

                    var fileCheck = Path.GetFileName(filePath);
                    if (!string.IsNullOrEmpty(zipDirectory))
                        fileCheck = zipDirectory + "/" + Path.GetFileName(filePath);

                    // Matching on the full in-archive name makes repeated saves of the same log
                    // file replace its entry instead of adding duplicates. The archive is saved on
                    // every call.
                    if (zip.Entries.FirstOrDefault(e => e.FileName == fileCheck) != null)
                        zip.UpdateFile(filePath, zipDirectory);
                    else
                        zip.AddFile(filePath, zipDirectory);

                    zip.Save();
                }
            }
            catch (Exception){}
        }
        
        /// <summary>
        /// Applies only to sessions named by tree id, such as Download logs. Once SyncProjects
        /// records an ftm id for that tree, the zip moves to the ftm-id name and _lastFtmId is set,
        /// so the rename does not repeat. The XML paths keep their tree-id names. If the move
        /// fails, the old path stays.
        /// </summary>
        internal void RenameZip()
        {
            if (_lastFtmId == Guid.Empty && _lastTreeId > 0 && !string.IsNullOrEmpty(_zipLocation)
                && File.Exists(_zipLocation))
            {
                using (var projects = new SyncProjects())
                {
                    var state = projects.FindProject(_lastTreeId);
                    if (state != null && state.FtmId != Guid.Empty)
                    {
                        try
                        {
                            var newPath = GetZipLocation(_lastTreeId, state.FtmId);
                            File.Move(_zipLocation, newPath);
                            this._lastFtmId = state.FtmId;
                            this._zipLocation = newPath;
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Each used writer is closed and its final XML zipped, then the State_After snapshots are
        /// added, then the zip is renamed. Renaming comes last so every addition lands in the file
        /// that gets moved. Finally the queue stops and _isLoaded clears, so a second call returns
        /// at once.
        /// </summary>
        internal void CloseLog()
        {
            if (!_isLoaded) return;

            lock (_lockObject)
            {
                if (!_isLoaded) return;

                if (_serviceLogWriter.HasFileStream)
                {
                    _serviceLogWriter.CloseWriting();
                    AddToZip(_serviceFileLocation, "");
                }
                if (_ordinaryLogWriter.HasFileStream)
                {
                    _ordinaryLogWriter.CloseWriting();
                    AddToZip(_ordinaryFileLocation, "");
                }

                if (_includeStateFiles)
                {
                    AddToZip(SyncProjects.CurrentProjectsFilePath, StateAfterString);
                    AddToZip(SyncProjects.GlobalProjectsFilePath, StateAfterString);
                }

                RenameZip();

                _queue.Stop();
                _isLoaded = false;
            }
        }

        private string GetNamePrefix(long treeId, Guid ftmId)
        {
            // Example: tree 42 with an empty ftm id gives 42. A non-empty ftm id wins whatever the
            // tree id is.
            if (treeId > 0 && ftmId == Guid.Empty)
                return treeId.ToString();
            else
                return ftmId.ToString();//YES, ToString so they get the dashes.  So wrong.
        }
        
        private string GetZipLocation(long treeId, Guid ftmId)
        {
            var namePrefix = GetNamePrefix(treeId, ftmId);
            // Example: prefix 42 gives 42_SyncLog_ followed by the start time in MM-dd-yyyy HHmmss
            // form, placed in SharedTempDirectory.
            string fileName = string.Format(LogFileNameFormat, namePrefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"));
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }
        private string GetZipLocation(string prefix)
        {
            string fileName = string.Format(LogFileNameFormat, prefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"));
            return Path.Combine(FileUtils.SharedTempDirectory, fileName);
        }

        private string GetFileLocation(long treeId, Guid ftmId, string nameRoot)
        {
            var namePrefix = GetNamePrefix(treeId, ftmId);
            // The placeholders are reordered, so the name reads prefix, sync type, name root,
            // start. Example: tree 42, Download and Log give 42_Download_Log_<start>.xml.
            var filename = string.Format("{0}_{1}_{3}_{2}.xml", namePrefix, _lastSyncType, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"), nameRoot);
            return Path.Combine(FileUtils.SharedTempDirectory, filename);
        }
        private string GetFileLocation(string prefix, string nameRoot)
        {
            // The prefix form leaves out the sync type, e.g. MQTT_<guid>_Log_<start>.xml.
            var filename = string.Format("{0}_{2}_{1}.xml", prefix, _lastSyncStart.ToString("MM-dd-yyyy HHmmss"), nameRoot);
            return Path.Combine(FileUtils.SharedTempDirectory, filename);
        }

        /// <summary>
        /// Paths are computed first, then pruning, snapshots and the queue. _isLoaded is set last
        /// so no entry is accepted before the queue exists.
        /// </summary>
        internal void Initialize()
        {
            _ordinaryFileLocation = GetFileLocation(_lastTreeId, _lastFtmId, OrdinaryLogFileRoot);
            _serviceFileLocation = GetFileLocation(_lastTreeId, _lastFtmId, ServiceLogFileRoot);
            _zipLocation = GetZipLocation(_lastTreeId, _lastFtmId);

            // Pruning runs only for Sync sessions with cleanup on, and it matches zips by ftm id.
            // Example: 18 matches are sorted newest first and the 16th to 18th are deleted,
            // leaving 15. At 15 or fewer nothing is deleted, and a failed delete is skipped.
            if (_doCleanup && _lastSyncType == SyncType.Sync)
            {
                try
                {
                    var pattern = string.Format(FindLogFilePatternFormat, _lastFtmId.ToString());
                    var di = new DirectoryInfo(FileUtils.SharedTempDirectory);
                    var files = di.GetFileSystemInfos(pattern);//search for ftmid and log files
                    if (files != null && files.Length > MaxNumberOfLogs)
                    {
                        var orderedFiles = files.OrderBy(f => f.LastWriteTimeUtc).Reverse();
                        var i = 0;
                        foreach (FileInfo tmpFile in orderedFiles)
                        {
                            try
                            {
                                //Delete any files greater then the max specified
                                if (++i > MaxNumberOfLogs)
                                    tmpFile.Delete();
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            if (_includeStateFiles)
            {
                // Usually the first write, and it creates this session's zip. Pruning above
                // therefore never sees it. A missing project file is skipped.
                AddToZip(SyncProjects.CurrentProjectsFilePath, StateBeforeString);
                AddToZip(SyncProjects.GlobalProjectsFilePath, StateBeforeString);
            }

            _queue = new LogQueue(SaveServiceLog);

            _isLoaded = true;
        }
        /// <summary>
        /// The prefix variant does no pruning and takes no snapshots, whatever the constructor
        /// options were. The sync type does not appear in the names.
        /// </summary>
        internal void Initialize(string prefix)
        {
            _ordinaryFileLocation = GetFileLocation(prefix, OrdinaryLogFileRoot);
            _serviceFileLocation = GetFileLocation(prefix, ServiceLogFileRoot);
            _zipLocation = GetZipLocation(prefix);

            _queue = new LogQueue(SaveServiceLog);

            _isLoaded = true;
        }
    }

    /// <summary>
    /// Static facade for one MQTT session at a time. Its static fields are separate from SyncLog's,
    /// so the two sessions run independently.
    /// </summary>
    public class SyncMQTTLog
    {
        protected static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        protected static Guid _lastFtmId = Guid.Empty;
        protected static long _lastTreeId;
        protected static SyncType _lastSyncType;
        protected static string _lastPrefix;

        public static bool IsLoaded { get { return _syncLogger != null && _syncLogger.IsLoaded; } }
        /// <summary>
        /// An instance property that reads the static start time shared by the whole class.
        /// </summary>
        public DateTime LogStartTime { get { return _lastSyncStart; } }
        private static SyncLogger _syncLogger;

        /// <summary>
        /// Keeping init private so users have to init via Create.
        /// </summary>
        private static void Initialize()
        {
            // Closes any open session first, so its writers finish before the new logger replaces
            // it.
            if (_syncLogger != null)
                _syncLogger.CloseLog();
            // No zip prefix, no state snapshots, pruning on. Pruning never runs here, because
            // CreateSyncLog always sets a prefix and the prefix Initialize skips it.
            _syncLogger = new SyncLogger(null, false, true);
            _syncLogger._lastFtmId = _lastFtmId;
            _syncLogger._lastSyncStart = _lastSyncStart;
            _syncLogger._lastTreeId = _lastTreeId;
            _syncLogger._lastSyncType = _lastSyncType;

            if (string.IsNullOrEmpty(_lastPrefix))
                _syncLogger.Initialize();
            else
                _syncLogger.Initialize(_lastPrefix);
        }
        public static void CreateSyncLog(DateTime startTime)
        {
            _lastSyncType = SyncType.Actionable;
            _lastSyncStart = startTime;
            // A fresh Guid per call keeps consecutive sessions apart even when their start times
            // match. The Actionable type is stored but does not appear in prefix-based names.
            _lastPrefix = "MQTT_" + Guid.NewGuid();
            Initialize();
        }
        public static void Close()
        {
            string finalZipLocation;
            Close(out finalZipLocation);
        }
        /// <summary>
        /// CloseLog runs first so the zip holds the final XML before the loose files are deleted.
        /// The finally block clears the logger even if closing fails, so Add calls do nothing until
        /// the next CreateSyncLog. Returns the path after any rename, or empty when no session is
        /// open.
        /// </summary>
        public static void Close(out string finalZipLocation)
        {
            if (_syncLogger != null)
            {
                try
                {
                    _syncLogger.CloseLog();
                    finalZipLocation = _syncLogger.CurrentFilenameInZip();

                    //remove the temp localtion after the zip is close so we don't inhibit the zip stuff.
                    try
                    {
                        FileUtils.Delete(_syncLogger._ordinaryFileLocation);
                        FileUtils.Delete(_syncLogger._serviceFileLocation);
                    }
                    catch { }
                }
                finally
                {
                    _syncLogger = null;
                }
            }
            else finalZipLocation = string.Empty;
        }
        /// <summary>
        /// Adds any file into the current session zip. Does nothing without a logger, and AddToZip
        /// swallows failures.
        /// </summary>
        public static void SaveToZip(string filePath, string zipDirectory = "")
        {
            if (_syncLogger != null)
                _syncLogger.AddToZip(filePath, zipDirectory);
        }
        public static void AddLogEntry(FtmSyncLog log)
        {
            // Entries are dropped when there is no logger or it is already closed.
            if (_syncLogger?.IsLoaded ?? false)
                _syncLogger.AddSyncLogEntry(log);
        }
        public static void AddLogEntry(string message, FtmSyncState state = null)
        {
            if (_syncLogger?.IsLoaded ?? false)
                _syncLogger.AddSyncLogEntry(message, state);
        }
        public static void AddLogEntry(Exception ex, FtmSyncState state = null)
        {
            if (_syncLogger?.IsLoaded ?? false)
                _syncLogger.AddSyncLogEntry(ex, state);
        }
        public static void AddLogEntry(Exception ex, string message, FtmSyncState state = null)
        {
            if (_syncLogger?.IsLoaded ?? false)
                _syncLogger.AddSyncLogEntry(ex, message, state);
        }
        public static void AddServiceLogEntry(string message, FtmSyncState state = null)
        {
            // Service entries also require the verbose-log registry setting.
            if ((_syncLogger?.IsLoaded ?? false) && RegistryManager.Default.WriteVerboseLog)
                _syncLogger.AddServiceLogEntry(message, state);
        }

        public static void AddSyncLogEntriesFromExceptionNotifyee(IExceptionCollector notifyee)
        {
            // GetExceptions is called twice, once for the null test and once to iterate. A null
            // collector or null list logs nothing, and each exception is logged with the message
            // Error.
            if (notifyee?.GetExceptions() == null) return;
            foreach (var e in notifyee.GetExceptions())
                AddLogEntry(e);
        }
    }

    public partial class SyncLog
    {
        /// <summary>
        /// Session values for the main sync log. Each Create method sets them and Initialize copies
        /// them into a new SyncLogger.
        /// </summary>
        protected static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        protected static Guid _lastFtmId = Guid.Empty;
        protected static long _lastTreeId;
        protected static SyncType _lastSyncType;
        protected static string _lastPrefix;

        public static bool IsLoaded { get { return _syncLogger != null && _syncLogger.IsLoaded; } }
        public DateTime LogStartTime { get { return _lastSyncStart; } }
        private static SyncLogger _syncLogger;

        /// <summary>
        /// Keeping init private so users have to init via Create.
        /// </summary>
        private static void Initialize()
        {
            if (_syncLogger != null)
                _syncLogger.CloseLog();
            // Default options turn on state snapshots and pruning, so ftm-id sessions snapshot the
            // project files and Sync sessions trim old zips.
            _syncLogger = new SyncLogger(null);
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
        /// _lastTreeId is not reset here. Naming still uses the ftm id whenever it is non-empty.
        /// </summary>
        public static void CreateSyncLog(Guid ftmId, DateTime startTime, SyncType syncType)
        {
            _lastSyncType = syncType;
            _lastSyncStart = startTime;
            _lastFtmId = ftmId;
            _lastPrefix = null;
            Initialize();
        }
        public static void CreateSyncLog(Guid ftmId, SyncType syncType)
        {
            _lastSyncType = syncType;
            _lastFtmId = ftmId;
            _lastSyncStart = DateTime.Now;
            _lastPrefix = null;
            Initialize();
        }
        /// <summary>
        /// Download session keyed by tree id. The ftm id is emptied so files are named by tree id,
        /// and CloseLog can rename the zip once the project has an ftm id. Pruning is skipped
        /// because the type is not Sync.
        /// </summary>
        public static void CreateSyncLog(long treeId)
        {
            _lastSyncType = SyncType.Download;
            _lastTreeId = treeId;
            _lastSyncStart = DateTime.Now;
            _lastFtmId = Guid.Empty;
            _lastPrefix = null;
            Initialize();
        }
        /// <summary>
        /// Message log named by prefix, with no pruning and no snapshots. _lastSyncType keeps its
        /// previous value but does not appear in prefix names.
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
            string finalZipLocation;
            Close(out finalZipLocation);
        }
        public static void Close(out string finalZipLocation)
        {
            if (_syncLogger != null)
            {
                try
                {
                    _syncLogger.CloseLog();
                    finalZipLocation = _syncLogger.CurrentFilenameInZip();

                    //remove the temp localtion after the zip is close so we don't inhibit the zip stuff.
                    try
                    {
                        FileUtils.Delete(_syncLogger._ordinaryFileLocation);
                        FileUtils.Delete(_syncLogger._serviceFileLocation);
                    }
                    catch { }
                }
                finally
                {
                    _syncLogger = null;
                }
            }
            else
                finalZipLocation = string.Empty;
        }
        public static void SaveToZip(string filePath, string zipDirectory = "")
        {
            if (_syncLogger != null)
                _syncLogger.AddToZip(filePath, zipDirectory);
        }
        public static void AddLogEntry(FtmSyncLog log)
        {
            // Only checks for a logger; SyncLogger drops entries itself when it is not loaded.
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
            if (_syncLogger != null && RegistryManager.Default.WriteVerboseLog)
                _syncLogger.AddServiceLogEntry(message, state);
        }

        public static void AddSyncLogEntriesFromExceptionNotifyee(IExceptionCollector notifyee)
        {
            if (notifyee?.GetExceptions() == null) return;
            foreach (var e in notifyee.GetExceptions())
                AddLogEntry(e);
        }

        /// <summary>
        /// Returns the current session's zip archive path, or empty when none is open.
        /// </summary>
        public static string GetLogFilenameInZip()
        {
            if (_syncLogger != null)
                return _syncLogger.CurrentFilenameInZip();
            else return string.Empty;
        }
    }
}
