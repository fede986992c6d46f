/*
 * Sync exception for processing failures, built either from a message or from an inner exception
 * with an empty message.
 */
using System;

namespace FTM.Sync.Shared
{
	public class ProcessingException : SyncException
	{
		public ProcessingException(ServiceType service, string message)
			: base(service, message)
		{
		}

		public ProcessingException(ServiceType service, Exception exception)
			: base(service, exception, string.Empty)
		{
		}
	}
}
