/*
 * Defines the exceptions the sync code raises, most of them tagged with the ServiceType they came
 * from. SyncException stores that service, and DownloadException, ImportException,
 * ProcessingException, TransformException and UploadException derive from it, adding a sync id, a
 * file name or nothing. Constructors that take only an inner exception pass an empty message to
 * the base. ValidationException derives straight from Exception and carries no service, and
 * FileDownloadedException holds only a tree id without deriving from Exception.
 */
using System;

namespace FTM.Sync.Shared;
public class DownloadException : SyncException
{
    /// <summary>
    /// Set only by the four-argument constructor; the other constructors leave it Guid.Empty.
    /// </summary>
    public Guid SyncId { get; private set; }

    public DownloadException(ServiceType service, string message)
      : base(service, message)
    {
    }

    public DownloadException(ServiceType service, Exception exception)
      : base(service, exception, string.Empty)
    {
    }

    public DownloadException(ServiceType service, Exception exception, string message)
      : base(service, exception, message)
    {
    }

    /// <summary>
    /// Chains to the three-argument constructor, so the service, inner exception and message are
    /// set before the sync id.
    /// </summary>
    public DownloadException(ServiceType service, Guid id, Exception exception, string message)
      : this(service, exception, message)
    {
        SyncId = id;
    }
}

public class FileDownloadedException
{
    public long TreeId { get; private set; }

    public FileDownloadedException(long treeId)
    {
        TreeId = treeId;
    }
}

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

public class SyncException : Exception
{
    public ServiceType Service { get; private set; }

    /// <summary>
    /// No message is passed on, so Message is whatever the base Exception supplies by default.
    /// </summary>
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

public class TransformException : SyncException
{
    /// <summary>
    /// Holds the file name given to the constructor, while the message itself is empty; unlike the
    /// other added properties it has a public setter.
    /// </summary>
    public string File { get; set; }

    public TransformException( ServiceType service, Exception exception, string filename)
      : base(service, exception, string.Empty)
    {
        File = filename;
    }
}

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

    /// <summary>
    /// Only this overload records a file name; Filename stays null for the others.
    /// </summary>
    public UploadException(ServiceType service, Exception exception, string message, string filename)
      : base(service, exception, message)
    {
        Filename = filename;
    }
}

public class ValidationException : Exception
{
    public ValidationException(Exception exception, string message)
      : base(message, exception)
    {
    }

    /// <summary>
    /// The message is built with string.Format, so the placeholders must match the arguments, or
    /// string.Format throws a FormatException before this exception exists.
    /// </summary>
    public ValidationException(string format, params object[] arguments)
      : base(string.Format(format, arguments))
    {
    }
}
