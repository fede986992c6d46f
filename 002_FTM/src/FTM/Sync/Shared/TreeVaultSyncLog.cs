/*
 * Keeps one static SyncLogger for sync sessions, set up from static fields that remember the last
 * FTM id, tree id, sync type, start time and prefix. Each Create method updates some of those
 * fields and calls Initialize, which closes any current logger and starts a new one. Fields a
 * method does not set keep their previous values. The AddLogEntry methods and SaveToZip do nothing
 * when no logger is open, and Close finishes the log, deletes its working files and clears the
 * logger.
 */
using FTM.Shared;
using InstallerLib;
using System;
using System.Runtime.CompilerServices;

namespace FTM.Sync.Shared;
public class TreeVaultSyncLog
{
    #region Properties

    #region Protected Static
    protected static long _lastTreeId = 0;
    protected static SyncType _lastSyncType;
    protected static string _lastPrefix;
    #endregion
    #region Private Static
    private static SyncLogger _syncLogger = null;
    #endregion

    #endregion

    /// <summary>
    /// Always false, whatever the logger state.
    /// </summary>
    public static bool IsLoaded => false;

    /// <summary>
    /// An instance property that reads the static start time, so every instance reports the same
    /// value.
    /// </summary>
    public DateTime LogStartTime => _lastSyncStart;

    #region Initialize
    private static void Initialize()
    {
        if (_syncLogger != null)
        {
            // The old logger is closed but, unlike in Close, its plain and service files are not
            // deleted.
            _syncLogger.CloseLog();
        }
        _syncLogger = new SyncLogger(null, true, true);
        _syncLogger._lastFtmId = _lastFtmId;
        _syncLogger._lastSyncStart = _lastSyncStart;
        _syncLogger._lastTreeId = _lastTreeId;
        _syncLogger._lastSyncType = _lastSyncType;

        // A prefix, which only CreateMessageLog sets, selects the prefixed Initialize overload.
        if (String.IsNullOrEmpty(_lastPrefix))
        {
            _syncLogger.Initialize();
        }
        else
        {
            _syncLogger.Initialize(_lastPrefix);
        }
    }
    #endregion

    #region Static Properties
    protected static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    protected static Guid _lastFtmId = Guid.Empty;
    #endregion

    #region Static Methods

    /// <summary>
    /// Keeps the previous tree id; for example, after CreateSyncLog(42), this call still passes
    /// tree id 42 to the new logger.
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
    /// Every call starts a new session now, also with the same id as before.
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
    /// Same rule keyed on treeId. The sync type is Desktop and the FtmId is cleared.
    /// </summary>
    public static void CreateSyncLog(long treeId)
    {
        _lastSyncType = SyncType.Desktop;
        _lastTreeId = treeId;
        _lastSyncStart = DateTime.Now;
        _lastFtmId = Guid.Empty;
        _lastPrefix = null;
        Initialize();
    }

    /// <summary>
    /// Same rule keyed on the prefix. It clears both the tree id and the FtmId.
    /// </summary>
    public static void CreateMessageLog(string prefix)
    {
        // The sync type stays as the last Create call set it.
        _lastPrefix = prefix;
        _lastSyncStart = DateTime.Now;
        _lastFtmId = Guid.Empty;
        _lastTreeId = 0;
        Initialize();
    }

    public static void Close()
    {
        string filename;
        Close(out filename);
    }

    public static void Close(out string finalZipLocation)
    {
        // The logger is cleared in finally, so the next call starts fresh even if CloseLog throws;
        // the exception itself still propagates.
        if (_syncLogger != null)
        {
            try
            {
                _syncLogger?.CloseLog();
                // Read after CloseLog, so the name returned is that of the finished log.
                finalZipLocation = _syncLogger?.CurrentFilenameInZip();
                try
                {
                    FileUtils.Delete(_syncLogger?._ordinaryFileLocation);
                    FileUtils.Delete(_syncLogger?._serviceFileLocation);
                }
                catch
                {
                }
            }
            finally
            {
                _syncLogger = null;
            }
        }
        else
        {
            finalZipLocation = string.Empty;
        }
    }

    public static void SaveToZip(string filePath, string zipDirectory = "")
    {
        _syncLogger?.AddToZip(filePath, zipDirectory);
    }

    public static void AddLogEntry(string message)
    {
        _syncLogger?.AddSyncLogEntry(message, null);
    }

    public static void AddLogEntry(Exception ex)
    {
        _syncLogger?.AddSyncLogEntry(ex, null);
    }

    public static void AddLogEntry(Exception ex, string message)
    {
        _syncLogger?.AddSyncLogEntry(ex, message, null);
    }

    public static void AddServiceLogEntry(string message)
    {
        // Service entries are written only when a logger is open and verbose logging is enabled in
        // RegistryManager.Default.
        if ((_syncLogger != null) && RegistryManager.Default.WriteVerboseLog)
        {
            _syncLogger.AddServiceLogEntry(message, null);
        }
    }

    public static void AddSyncLogEntriesFromExceptionNotifyee(IExceptionCollector notifyee)
    {
        // A null collector or a null exception list logs nothing; otherwise each exception is
        // logged without a state.
        if (notifyee?.GetExceptions() == null)
        {
            return;
        }

        foreach (Exception exception in notifyee.GetExceptions())
        {
            AddLogEntry(exception);
        }
    }

    /// <summary>
    /// Returns an empty string when no logger is open.
    /// </summary>
    public static string GetLogFilenameInZip()
    {
        if (_syncLogger != null)
        {
            return _syncLogger.CurrentFilenameInZip();
        }

        return string.Empty;
    }

    #endregion
}
