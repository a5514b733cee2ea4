/*
 * Declares a MessagePack-RPC client: endpoint, receive timeout and zlib dictionary settings,
 * connection control, calls by method name with arguments, notifications raised as events, and a
 * Loop task.
 */
using System;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    public interface IMsgPackRpcClient
    {
        string Host { get; set; }
        int Port { get; set; }
        int ReceiveTimeout { get; set; }
        byte[] ZlibDictionary { get; set; }

        event EventHandler<RpcNotify> RpcNotifyEventHandle;

        bool Connected { get; }
        Task ConnectAsync();
        Task DisconnectAsync();
        void CheckConnected();
        bool IsConnected();
        Task<object> CallAsync(string method, params object[] mdParams);
        Task Loop();
    }
}
