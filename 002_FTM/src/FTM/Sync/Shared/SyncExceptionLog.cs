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

    public class SyncLoggingNotifyee : IExceptionNotifyee
    {
        public void HandleException(Exception exception)
        {
            // Null exceptions are ignored, and entries are dropped while the sync log is not
            // loaded.
            if (exception != null && SyncLog.IsLoaded)
            {
                SyncLog.AddLogEntry(exception);
            }
        }
    }
}
