using System;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// Each item queued here has an empty URL, and ProcessItem does nothing with it.
	/// </summary>
	public class MediaUpload : MediaManager
	{
		public MediaUpload()
		{
		}

		public void UploadItem(object item)
		{
			taskQueue.Enqueue(new MediaItem
			{
				Id = Guid.Empty,
				Url = string.Empty
			});
		}

		protected override void ProcessItem(MediaItem item)
		{
		}

		protected override void ItemFailed(MediaItem item, Exception error)
		{
		}
	}
}
