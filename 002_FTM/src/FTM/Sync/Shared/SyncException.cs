/*
 * Base for sync failures that records the ServiceType involved; every constructor sets Service,
 * with or without a message and an inner exception.
 */
using System;

namespace FTM.Sync.Shared
{
	public class SyncException : Exception
	{
		public ServiceType Service { get; private set; }

		public SyncException(ServiceType service)
		{
			Service = service;
		}

		public SyncException(ServiceType service, Exception exception, string message)
			: base(message, exception)
		{
			Service = service;
		}

		public SyncException(ServiceType service, string message)
			: base(message)
		{
			Service = service;
		}
	}
}
