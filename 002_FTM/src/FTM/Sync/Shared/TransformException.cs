/*
 * Sync exception that records the name of the file that failed to transform; it is created with an
 * empty message.
 */
using System;

namespace FTM.Sync.Shared
{
	public class TransformException : SyncException
	{
		public string File { get; set; }

		public TransformException(ServiceType service, Exception exception, string filename)
			: base(service, exception, string.Empty)
		{
			File = filename;
		}
	}
}
