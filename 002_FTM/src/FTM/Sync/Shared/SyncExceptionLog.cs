/*
 * Forwards exceptions to the static SyncLog and reports whether that log is loaded.
 */
using FTM.Shared;
using System;

namespace FTM.Sync.Shared
{
    public class SyncExceptionLog
    {
        public void LogException(Exception exception)
        {
            SyncLog.AddLogEntry(exception);
        }

        public bool IsLogOpen()
        {
            return SyncLog.IsLoaded;
        }
    }
}
