/*
 * Pairs a media id with its URL as one unit of work for the MediaManager queue.
 */
using System;

namespace FTM.Sync.Shared;
public class MediaItem
{
    public Guid Id { get; set; }
    public string Url { get; set; }

}
