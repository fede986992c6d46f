using System;

namespace FTM.Sync.Shared
{
	/// <summary>
	/// A queued media transfer, identified by id and URL.
	/// </summary>
	public class MediaItem
	{
		public Guid Id { get; set; }
		public string Url { get; set; }
	}
}
