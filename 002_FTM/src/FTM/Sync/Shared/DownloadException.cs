/*
 * Sync exception for download failures; SyncId is set only by the constructor that takes a Guid,
 * which chains to the message constructor, and otherwise stays Guid.Empty.
 */
using System;

namespace FTM.Sync.Shared
{
	public class DownloadException : SyncException
	{
		public Guid SyncId { get; private set; }

		public DownloadException(ServiceType service, string message)
			: base(service, message)
		{
		}

		/// <summary>
		/// An overload taking only an inner exception gives the exception an empty message.
		/// </summary>
		public DownloadException(ServiceType service, Exception exception)
			: base(service, exception, string.Empty)
		{
		}
		
		public DownloadException(ServiceType service, Exception exception, string message)
			: base(service, exception, message)
		{
		}

        public DownloadException(ServiceType service, Guid id, Exception exception, string message) : this(service, exception, message)
        {
            SyncId = id;
        }
	}
}
