/*
 * Writes non-null exceptions to the sync log with a null sync state, only when the log is loaded;
 * otherwise they are dropped.
 */
using System;

using FTM.Shared;

namespace FTM.Sync.Shared
{
    public class SyncLoggingNotifyee:IExceptionNotifyee
    {
        #region IExceptionNotifyee

        public void HandleException(Exception exception)
        {
            if(exception!=null && SyncLog.IsLoaded)
                SyncLog.AddLogEntry(exception, (FtmSyncState)null);
        }

        #endregion
    }
}
