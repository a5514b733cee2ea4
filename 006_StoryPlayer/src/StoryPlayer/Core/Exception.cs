/*
 * Defines exception types in two families under NdsException: failures from the remote side and
 * local ones, with the local family split into connection and URI format errors.
 */
using System;

namespace StoryPlayer.Core
{
    public class NdsException : Exception
    {
        public NdsException() { }
        public NdsException(string message) : base(message) { }
        public NdsException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Base for errors that come from the remote end, so callers can catch them apart from local
    /// ones.
    /// </summary>
    public class RemoteNdsException : NdsException
    {
        public RemoteNdsException() { }
        public RemoteNdsException(string message) : base(message) { }
        public RemoteNdsException(string message, Exception inner) : base(message, inner) { }
    }

    public class LocalNdsException : NdsException
    {
        public LocalNdsException() { }
        public LocalNdsException(string message) : base(message) { }
        public LocalNdsException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Connection and URI format failures both derive from LocalNdsException, so one catch of that
    /// type covers both.
    /// </summary>
    public class ConnectionNdsException : LocalNdsException
    {
        public ConnectionNdsException() { }
        public ConnectionNdsException(string message) : base(message) { }
        public ConnectionNdsException(string message, Exception inner) : base(message, inner) { }
    }

    public class UriFormatNdsException : LocalNdsException
    {
        public UriFormatNdsException() { }
        public UriFormatNdsException(string message) : base(message) { }
        public UriFormatNdsException(string message, Exception inner) : base(message, inner) { }
    }

}
