/*
 * Defines the error hierarchy of the key protocol client. KeyMsgException is the common base.
 * LocalKeyMsgException covers failures on this side and has timeout, connection, serialization and
 * deserialization subtypes, while RemoteKeyMsgException carries errors reported by the server.
 * KeyMsgClient.Request retries only connection and timeout failures, plus cancellations the caller
 * did not request, and rethrows the rest.
 */
using System;

namespace StoryPlayer.Core
{
    public class KeyMsgException : Exception
    {
        public KeyMsgException()
        {
        }


        public KeyMsgException(string message)
            : base(message)
        {
        }


        public KeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class LocalKeyMsgException : KeyMsgException
    {
        public LocalKeyMsgException()
        {
        }


        public LocalKeyMsgException(string message)
            : base(message)
        {
        }


        public LocalKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class RemoteKeyMsgException : KeyMsgException
    {
        /// <summary>
        /// The server's error code; only the (message, errorCode) constructor sets it, so it is
        /// null from the other constructors or when the code is omitted.
        /// </summary>
        public int? ErrorCode { get; private set; }

        public RemoteKeyMsgException()
        {
        }


        public RemoteKeyMsgException(string message,int? errorCode = null)
            : base(message)
        {
            ErrorCode = errorCode;
        }


        public RemoteKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised when no reply arrives within TimeoutOfS seconds; Request treats it as retryable.
    /// </summary>
    public class TimeoutKeyMsgException : LocalKeyMsgException
    {
        public TimeoutKeyMsgException()
        {
        }


        public TimeoutKeyMsgException(string message)
            : base(message)
        {
        }


        public TimeoutKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Raised for lost or broken connections, including wrapped read and parse failures; Request
    /// retries these after a 500 ms pause.
    /// </summary>
    public class ConnectKeyMsgException : LocalKeyMsgException
    {
        public ConnectKeyMsgException()
        {
        }


        public ConnectKeyMsgException(string message)
            : base(message)
        {
        }


        public ConnectKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class SerializeKeyMsgException : LocalKeyMsgException
    {
        public SerializeKeyMsgException()
        {
        }


        public SerializeKeyMsgException(string message)
            : base(message)
        {
        }


        public SerializeKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown by the parsers on a version mismatch or an unknown type; the client's frame reader
    /// wraps it in ConnectKeyMsgException.
    /// </summary>
    public class DeserializeKeyMsgException : LocalKeyMsgException
    {
        public DeserializeKeyMsgException()
        {
        }


        public DeserializeKeyMsgException(string message)
            : base(message)
        {
        }


        public DeserializeKeyMsgException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
