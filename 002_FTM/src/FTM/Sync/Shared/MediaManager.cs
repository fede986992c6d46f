/*
 * Base class for queued media work: subclasses add MediaItem entries to taskQueue and override
 * ProcessItem and ItemFailed. ProcessItems drains the queue and sends each exception from
 * ProcessItem to ItemFailed, so one bad item does not stop the rest. It then sleeps for
 * waitTimeout before checking again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace FTM.Sync.Shared;
public class MediaManager : IDisposable
{
    protected ConcurrentQueue<MediaItem> taskQueue;

    private Thread workerThread;
    private TimeSpan waitTimeout;
    private bool isDisposed;

    protected MediaManager()
    {
        taskQueue = new ConcurrentQueue<MediaItem>();
        workerThread = new Thread(ProcessItems);
        workerThread.Priority = ThreadPriority.Normal;
        workerThread.IsBackground = true;
        waitTimeout = TimeSpan.FromSeconds(60);
    }

    public void Dispose()
    {
        // Only raises the flag; the worker loop exits after it finishes its current drain and
        // sleep.
        isDisposed = true;
    }

    protected virtual void ProcessItem(MediaItem item)
    { 
    }

    protected virtual void ItemFailed(MediaItem item, System.Exception error)
    {
    }

    private void ProcessItems()
    {
        while (!isDisposed)
        {
            MediaItem item;

            while (taskQueue.TryDequeue(out item))
            {
                try
                {
                    ProcessItem(item);
                }
                catch (Exception error)
                {
                    ItemFailed(item, error);
                }
            }

            Thread.Sleep(waitTimeout);
        }
    }
}
