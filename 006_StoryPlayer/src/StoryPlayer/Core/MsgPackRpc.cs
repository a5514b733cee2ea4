/*
 * Exception types for MessagePack RPC calls, split into errors the remote side returned and local
 * ones raised while serializing, deserializing, waiting or connecting. FromRpc turns the error
 * field of a response into one of the remote types, choosing a subclass by the error name.
 */
using System;

namespace StoryPlayer.Core
{
    public class RpcException : Exception
    {
        public RpcException() { }
        public RpcException(string message) : base(message) { }
        public RpcException(string message, Exception inner) : base(message, inner) { }
    }

    public class RemoteRpcException : RpcException
    {
        public RemoteRpcException() { }
        public RemoteRpcException(string message) : base(message) { }
        public RemoteRpcException(string message, Exception inner) : base(message, inner) { }

        //convert from rpc object
        public static RemoteRpcException FromRpc(object error)
        {
            // An array error is read as a name followed by a message; "ParamError" and
            // "MethodNotFound" get their own subclasses and keep only the message.
            if (error is object[] errObjs)
            {
                switch (errObjs[0].ToString())
                {
                    case "ParamError":
                        return new ParamError(errObjs[1].ToString());
                    case "MethodNotFound":
                        return new RemoteMethodNotFound(errObjs[1].ToString());
                    default:
                        // The array itself is the format argument list, so its first two elements
                        // fill the placeholders: an error of {"IOError", "disk full"} gives
                        // "IOError: disk full".
                        return new RemoteRpcException(string.Format("{0}: {1}", errObjs));
                }
            }
            // Any other error value, such as a plain string, becomes the message through ToString.
            return new RemoteRpcException(error.ToString());
        }
    }

    public class ParamError : RemoteRpcException
    {
        public ParamError(string message) : base(message) { }
    }

    public class RemoteMethodNotFound : RemoteRpcException
    {
        public RemoteMethodNotFound(string message) : base(message) { }
    }

    /// <summary>
    /// Raised on this side; the client wraps send failures in this type and uses the subclasses for
    /// timeouts and missing connections.
    /// </summary>
    public class LocalRpcException : RpcException
    {
        public LocalRpcException() { }
        public LocalRpcException(string message) : base(message) { }
        public LocalRpcException(string message, Exception inner) : base(message, inner) { }
    }

    public class SerializeRpcException : LocalRpcException
    {
        public SerializeRpcException() { }
        public SerializeRpcException(string message) : base(message) { }
        public SerializeRpcException(string message, Exception inner) : base(message, inner) { }
    }

    public class DeserializeRpcException : LocalRpcException
    {
        public DeserializeRpcException() { }
        public DeserializeRpcException(string message) : base(message) { }
        public DeserializeRpcException(string message, Exception inner) : base(message, inner) { }
    }

    public class TimeoutRpcException : LocalRpcException
    {
        public TimeoutRpcException() { }
        public TimeoutRpcException(string message) : base(message) { }
        public TimeoutRpcException(string message, Exception inner) : base(message, inner) { }
    }

    public class ConnectRpcException : LocalRpcException
    {
        public ConnectRpcException() { }
        public ConnectRpcException(string message) : base(message) { }
        public ConnectRpcException(string message, Exception inner) : base(message, inner) { }
    }
}
