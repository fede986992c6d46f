/*
 * Sync exception for import failures, built either from a message or from an inner exception with
 * an empty message.
 */
using System;

namespace FTM.Sync.Shared
{
	public class ImportException : SyncException
	{
		public ImportException(ServiceType service, string message)
			: base(service, message)
		{
		}

		public ImportException(ServiceType service, Exception exception)
			: base(service, exception, string.Empty)
		{
		}
	}
}
