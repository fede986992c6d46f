using System;

using FTM.Shared;

namespace FTM.Sync.Shared
{
    public class SyncExceptionLog
    {
        #region Methods
        public void LogException(Exception exception)
        {
            // Does not check whether the log is open. Callers can use IsLogOpen first.
            SyncLog.AddLogEntry(exception, (FtmSyncState)null);
        }

        public bool IsLogOpen()
        {
            return SyncLog.IsLoaded;
        }
        #endregion
    }
}
