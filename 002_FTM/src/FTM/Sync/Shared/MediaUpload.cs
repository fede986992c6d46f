/*
 * Upload counterpart of MediaDownload. UploadItem queues a MediaItem with an empty id and URL, and
 * both overrides leave processing and failures with no action.
 */
using System;
using System.Runtime.CompilerServices;

namespace FTM.Sync.Shared;
public class MediaUpload : MediaManager
{
    public MediaUpload() 
    {
    }

    public void UploadItem(object item)
    {
        taskQueue.Enqueue(new MediaItem { Id = Guid.Empty, Url = string.Empty });
    }

    protected override void ProcessItem(MediaItem item)
    {
    }

    protected override void ItemFailed(MediaItem item, Exception error)
    {

    }
}
