/*
 * Validation exception that derives from Exception, not SyncException, so it has no ServiceType;
 * one constructor builds its message with string.Format.
 */
using System;

namespace FTM.Sync.Shared
{
	public class ValidationException : Exception
	{
		public ValidationException(Exception exception, string message)
			: base(message, exception)
		{
		}

		public ValidationException(string format, params object[] arguments)
			: base(string.Format(format, arguments))
		{
		}
	}
}
