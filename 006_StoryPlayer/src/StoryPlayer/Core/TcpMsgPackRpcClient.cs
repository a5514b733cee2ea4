/*
 * Supplies a TCP transport for the msgpack-RPC base class and registers it with Xamarin.Forms
 * DependencyService. SendAsync and ReceiveAsync work on the one NetworkStream of the current
 * connection. ConnectAsync first drops any previous connection and sets Connected only once the
 * socket is up.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(StoryPlayer.Core.TcpMsgPackRpcClient))]

namespace StoryPlayer.Core
{
    /// <summary>
    /// msgpack-RPC over a plain TCP connection to Host:Port. Every ConnectAsync opens a new
    /// connection; DisconnectAsync may be called any number of times.
    /// </summary>
    public class TcpMsgPackRpcClient : MsgPackRpcClientBase
    {
        private TcpClient _tcpClient;
        private NetworkStream _stream;

        public TcpMsgPackRpcClient() : base(new MsgPackRpcMsg(), new MsgPackRpcMsg())
        {
        }

        public override string Host { get; set; }

        public override int Port { get; set; }

        public override async Task ConnectAsync()
        {
            await DisconnectAsync();
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(Host, Port);
            }
            catch (SocketException e)
            {
                // A failed connect disposes the new client and leaves the fields as
                // DisconnectAsync set them, so IsConnected stays false.
                client.Dispose();
                throw new ConnectRpcException(e.Message, e);
            }
            _stream = client.GetStream();
            _tcpClient = client;
            Connected = true;
        }

        public override Task DisconnectAsync()
        {
            Connected = false;
            // Exchange lets repeated or concurrent calls dispose the client at most once.
            Interlocked.Exchange(ref _tcpClient, null)?.Dispose();
            return Task.CompletedTask;
        }

        public override bool IsConnected()
        {
            return Connected;
        }

        protected override Task SendAsync(byte[] buffer)
        {
            return _stream.WriteAsync(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// 0 when the peer has closed or the connection is gone.
        /// </summary>
        protected override async Task<int> ReceiveAsync(byte[] buffer)
        {
            try
            {
                return await _stream.ReadAsync(buffer, 0, buffer.Length);
            }
            catch (IOException)
            {
                // An IOException, as on a reset or disposed connection, reads as 0, the same as a
                // closed peer.
                return 0;
            }
        }
    }
}
