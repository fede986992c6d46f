/*
 * Sync exception for upload failures; only the four-argument constructor sets Filename, which
 * otherwise stays null, and the exception-only overload gives an empty message.
 */
using System;

namespace FTM.Sync.Shared
{
	public class UploadException : SyncException
	{
		public string Filename { get; private set; }

		public UploadException(ServiceType service, string message)
			: base(service, message)
		{
		}

		public UploadException(ServiceType service, Exception exception)
			: base(service, exception, string.Empty)
		{
		}
		
		public UploadException(ServiceType service, Exception exception, string message)
			: base(service, exception, message)
		{
		}

		public UploadException(ServiceType service, Exception exception, string message, string filename)
			: base(service, exception, message)
		{
			Filename = filename;
		}
	}
}
