/*
 * Downloads media on the MediaManager worker thread. DownloadItem queues a MediaItem with an empty
 * id and URL, and ProcessItem fetches the item's URL with a WebClient; failures reach ItemFailed,
 * which does nothing.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace FTM.Sync.Shared;
public class MediaDownload : MediaManager
{
    public MediaDownload()
    {
    }

    public void DownloadItem(object item)
    {
        taskQueue.Enqueue(new MediaItem { Id = Guid.Empty, Url = string.Empty });
    }
    protected override void ProcessItem(MediaItem item)
    {
        using (WebClient client = new WebClient())
        {
            client.DownloadData(item.Url);
        }
    }

    protected override void ItemFailed(MediaItem item, Exception error)
    {
        
    }
}
