using System;
using System.Collections.Generic;
using System.Threading;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Base for background media transfers; subclasses override ProcessItem and ItemFailed.
	/// </summary>
	public class MediaManager : IDisposable
	{
		protected Queue<MediaItem> taskQueue;
		private Thread workerThread;
		private TimeSpan waitTimeout;
		private bool isDisposed;

		protected MediaManager()
		{
			taskQueue = new Queue<MediaItem>();
			// The thread is created but never started here, so nothing is processed unless Start
			// is called.
			workerThread = new Thread(ProcessItems);
			workerThread.Priority = ThreadPriority.Normal;
			// As a background thread it does not keep the process alive at exit.
			workerThread.IsBackground = true;
			waitTimeout = TimeSpan.FromSeconds(60);
		}

		public void Dispose()
		{
			// Only sets the flag the loop checks; a worker asleep in its 60 second wait stops only
			// after waking.
			isDisposed = true;
		}

		protected virtual void ProcessItem(MediaItem item)
		{
		}

		protected virtual void ItemFailed(MediaItem item, Exception error)
		{
		}

		private void ProcessItems()
		{
			while (!isDisposed)
			{
				// Queue<T> is not thread-safe and throws when empty, so Dequeue fails if nothing
				// has been queued.
				var item = taskQueue.Dequeue();

				while (taskQueue.Count > 0)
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
}
