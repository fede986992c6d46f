/*
 * Moves log writing off the caller's thread. EnqueueLog adds an entry to a concurrent queue and
 * signals an event, and a worker thread started in the constructor wakes, drains the queue and
 * hands each entry to the supplied action. Stop signals a second event that ends the worker.
 */
using FTM.Shared;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FTM.Sync.Shared;
public class LogQueue
{
    private readonly ConcurrentQueue<FtmSyncLog> _logQueue = new ConcurrentQueue<FtmSyncLog>();
    private readonly ManualResetEvent _entryAddedEvent = new ManualResetEvent(false);
    private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
    private Action<FtmSyncLog> _logAction;

    private Thread _workerThread;

    public LogQueue(Action<FtmSyncLog> logAction)
    {
        _logAction = logAction;
        _workerThread = new Thread(LogQueueWorker);
        _workerThread.Start();
    }

    public void LogQueueWorker()
    {
        WaitHandle[] handles = new WaitHandle[] { _entryAddedEvent, _stopEvent };

        while (true)
        {
            // WaitAny reports the lowest signalled index, so pending entries are drained before a
            // pending stop is acted on.
            var index = WaitHandle.WaitAny(handles);

            if (index == 1)
            {
                return;
            }

            // The reset comes before draining, so an entry enqueued during the drain sets the
            // event again and wakes the next pass instead of being left behind.
            _entryAddedEvent.Reset();

            FtmSyncLog nextLog;

            while (_logQueue.TryDequeue(out nextLog))
            {
                _logAction.Invoke(nextLog);
            }
        }
    }

    public void EnqueueLog(FtmSyncLog logEntry)
    {
        _logQueue.Enqueue(logEntry);
        _entryAddedEvent.Set();
    }

    public void Stop()
    {
        _stopEvent.Set();
    }
}
