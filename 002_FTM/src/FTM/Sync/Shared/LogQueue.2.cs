using System;
using System.Collections.Concurrent;
using System.Threading;
using FTM.Shared;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Runs a dedicated thread that hands queued log entries to the supplied action one at a time,
	/// so callers never block on logging.
	/// </summary>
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
			_workerThread = new Thread(new ThreadStart(LogQueueWorker));
			_workerThread.Start();
		}

		public void LogQueueWorker()
		{
			while (true)
			{
				var eventIndex = WaitHandle.WaitAny(new WaitHandle[]{_entryAddedEvent, _stopEvent});
				if (eventIndex == 1)
				{
					return;
				}
								
				// Reset before draining so an entry enqueued during the drain sets the event again
				// and is picked up on the next pass.
				_entryAddedEvent.Reset();

				FtmSyncLog logEntry;
				while (_logQueue.TryDequeue(out logEntry))
				{
					_logAction.Invoke(logEntry);
				}
			}
		}

		public void EnqueueLog(FtmSyncLog logEntry)
		{
			_logQueue.Enqueue(logEntry);
			_entryAddedEvent.Set();
		}

		/// <summary>
		/// Ends the worker at its next wait; entries still queued at that point are not processed.
		/// </summary>
		public void Stop()
		{
			_stopEvent.Set();
		}
	}
}
