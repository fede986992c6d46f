using System;
using System.Net;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Each item queued here has an empty URL, so ProcessItem would be handed an empty address.
	/// </summary>
	public class MediaDownload : MediaManager
	{
		public MediaDownload()
		{
		}

		public void DownloadItem(object item)
		{
			taskQueue.Enqueue(new MediaItem
				{
					Id = Guid.Empty,
					Url = string.Empty
				});
		}

		protected override void ProcessItem(MediaItem item)
		{
			var client = new WebClient();
			using (client)
			{
				client.DownloadData(item.Url);
			}
		}

		/// <summary>
		/// Download failures are ignored.
		/// </summary>
		protected override void ItemFailed(MediaItem item, Exception error)
		{
		}
	}
}
