/*
 * Keeps one process-wide SyncLogger for media sync sessions, with a lock guarding the shared
 * static state. CreateMediaSyncLog closes any open logger and starts a new one named from the FTM
 * id and start time. AddLogEntry writes to that logger and does nothing when none is open, and
 * Close finishes it and deletes its working files. SaveToZip adds a file to the open log, or
 * briefly reopens one to do so. After Shutdown, creating, closing and zipping do nothing.
 */
using FTM.Shared;
using InstallerLib;
using System;
using System.Runtime.CompilerServices;

namespace FTM.Sync.Shared;
public static class MediaSyncLog
{
    private static SyncLogger _syncLogger;

    /// <summary>
    /// Until a session is created, the start time is a fixed UTC value with positive ticks, so a
    /// reopen from SaveToZip keeps it instead of taking the current time.
    /// </summary>
    private static DateTime _lastSyncStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static Guid _lastFtmId = Guid.Empty;

    private static readonly object _lockObj = new object();

    public static bool IsLoaded
    {
        get
        {
            lock (_lockObj)
            {
                return _syncLogger != null && _syncLogger.IsLoaded;
            }
        }
    }

    public static DateTime LogStartTime => _lastSyncStart;

    private static void Initialize()
    {
        // Closes, and so deletes the working files of, any logger already open; Close takes the
        // lock again here, which a Monitor-based lock allows on the same thread.
        Close();
        _syncLogger = new SyncLogger(_lastSyncStart.ToString("yyyyMMdd HHmmss"), false, false);
        _syncLogger._lastFtmId = _lastFtmId;
        _syncLogger._lastSyncStart = _lastSyncStart;
        _syncLogger._lastTreeId = 0;
        _syncLogger._lastSyncType = SyncType.MediaSync;
        _syncLogger.Initialize();
        // The file and zip paths are set after Initialize and are built from the id and start
        // time, so reopening with the same values points at the same files.
        _syncLogger._ordinaryFileLocation = GetFileLocation();
        _syncLogger._zipLocation = GetZipLocation();
    }


    private static string GetZipLocation()
    {      
        string filename = String.Format("{0}_SyncMediaLog.zip", _lastFtmId.ToString());
        return System.IO.Path.Combine(FileUtils.SharedTempDirectory, filename);
    }
    
    private static string GetFileLocation()
    {
        string filename = string.Format("_{0}_MediaLog_{1}.xml", _lastFtmId.ToString(), _lastSyncStart.ToString("MM-dd-yyyy HHmmss"));
        return System.IO.Path.Combine(FileUtils.SharedTempDirectory, filename);
    }

    public static void CreateMediaSyncLog(Guid ftmId, long logStartTicks = 0)
    {
        lock (_lockObj)
        {
            if (CheckIsLive())
            {
                _lastFtmId = ftmId;
                // A positive tick count restores an earlier start time; zero or less takes the
                // current local time.
                _lastSyncStart = logStartTicks > 0 ? new DateTime(logStartTicks) : DateTime.Now;
                Initialize();
            }
        }
    }

    public static void Close()
    {
        string filename;
        Close(out filename);
    }

    public static void Close(out string finalZipLocation)
    {
        finalZipLocation = null;
        if (_syncLogger != null)
        {
            lock (_lockObj)
            {
                // Checks again inside the lock, since another thread may have closed the logger
                // after the unlocked check; in that case, or after Shutdown, the result is an
                // empty string.
                if (CheckIsLive() && _syncLogger != null)
                {
                    _syncLogger.CloseLog();
                    if (_syncLogger == null) return;
                    finalZipLocation = _syncLogger.CurrentFilenameInZip();
                    try
                    {
                        // Only the zipped log is kept; failures while deleting the plain and
                        // service files are ignored.
                        FileUtils.Delete(_syncLogger._ordinaryFileLocation);
                        FileUtils.Delete(_syncLogger._serviceFileLocation);                        
                    }
                    catch
                    {
                    }
                    _syncLogger = null;
                    return;
                }
            }
        }

        finalZipLocation = string.Empty;
    }

    public static bool IsShutdown { get; private set; }

    private static bool CheckIsLive() => !IsShutdown;

    public static void Shutdown()
    {
        lock (_lockObj)
        {
            // Closing before IsShutdown is set lets the open log finish; afterwards every Close,
            // CreateMediaSyncLog and SaveToZip call does nothing.
            Close();
            IsShutdown = true;
        }
    }

    public static void SaveToZip(string filePath, string zipDirectory = "")
    {
        lock (_lockObj)
        {
            if (CheckIsLive())
            {
                if (_syncLogger != null)
                {
                    _syncLogger.AddToZip(filePath, zipDirectory);
                    return;
                }

                // With no log open, one is reopened for the last FTM id and start time, the file
                // is added, and the log is closed again.
                CreateMediaSyncLog(_lastFtmId, _lastSyncStart.Ticks);
                if (_syncLogger != null)
                {
                    _syncLogger.AddToZip(filePath, zipDirectory);
                }
                Close();
            }
        }
    }

    public static void AddLogEntry(FtmSyncLog log)
    {
        lock (_lockObj)
        {
            // The entry is dropped when no log is open.
            _syncLogger?.AddSyncLogEntry(log);
        }
    }

    public static void AddLogEntry(string message, FtmSyncState state = null)
    {
        lock (_lockObj)
        {
            _syncLogger?.AddSyncLogEntry(message, state);
        }
    }

    public static void AddLogEntry(Exception ex, FtmSyncState state = null)
    {
        lock (_lockObj)
        {
            _syncLogger?.AddSyncLogEntry(ex, state);
        }
    }

    public static void AddLogEntry(Exception ex, string message, FtmSyncState state = null)
    {
        lock (_lockObj)
        {
            _syncLogger?.AddSyncLogEntry(ex, message, state);
        }
    }
}
