/*
 * Keeps a TCP connection and moves data through TPL Dataflow blocks, where the connected client
 * acts as a token passed around between workers. Each outgoing payload is joined with the client,
 * written, and the client is posted back so the next payload can pair with it. The receive worker
 * runs a similar loop: it extracts one package, reposts the client to itself, and buffers the
 * package for Receive. Connect requests from all instances with the same T go through one static
 * ActionBlock, which handles them one at a time. Start must run before Send or Receive, because it
 * creates and links the worker blocks.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace StoryPlayer.Core
{
    internal class ForeverTcpSocketClient<T>
    {
        protected class ConnectionInfo
        {
            public string Host;
            public int Port;
            public CancellationToken CancellationToken;
            public TaskCompletionSource<TcpClient> CompletionSource;
        }
        public delegate Task<T> PackageExtractor(NetworkStream stream);
        /// <summary>
        /// ActionBlock defaults to a degree of parallelism of one, so queued connect attempts never
        /// overlap.
        /// </summary>
        protected static readonly ActionBlock<ConnectionInfo> ConnectionWorkersBlock =
            new ActionBlock<ConnectionInfo>(ci => Connector(ci));
        /// <summary>
        /// Success is signalled inside AttemptConnectAsync; any failure, including a cancellation
        /// exception, faults the caller's task here. The 50 ms delay only follows a success and
        /// holds back the next queued connect.
        /// </summary>
        protected static async Task Connector(ConnectionInfo connectionInfo)
        {
            try
            {
                await AttemptConnectAsync(connectionInfo);
                await Task.Delay(50);
            }
            catch (Exception e)
            {
                connectionInfo.CompletionSource.SetException(e);
            }
        }

        protected static Task<TcpClient> ConnectAsync(string host, int port, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<TcpClient>();
            var ci = new ConnectionInfo {Host = host, Port = port, CancellationToken = cancellationToken, CompletionSource = tcs};
            ConnectionWorkersBlock.Post(ci);
            return tcs.Task;
        }

        private static async Task AttemptConnectAsync(ConnectionInfo connectionInfo)
        {
            connectionInfo.CancellationToken.ThrowIfCancellationRequested();
            // If not cancelled then attempt to connect
            TcpClient socket = null;
            try
            {
                // An IPv6 socket in dual mode can reach both IPv6 hosts and IPv4 hosts (through
                // IPv4-mapped addresses).
                socket = new TcpClient(AddressFamily.InterNetworkV6);
                
                if (!socket.Client.DualMode)
                {
                    socket.Client.DualMode = true;
                }
                await socket.ConnectAsync(connectionInfo.Host, connectionInfo.Port);
                var stream = socket.GetStream();
                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;

                connectionInfo.CompletionSource.SetResult(socket);
            }
            catch (Exception e)
            {
                // The failed socket is disposed and the error is rethrown, so Connector faults the
                // caller's task.
                socket?.Dispose();
                Xamarin.Insights.Report(e, "Notice", "tcp connect fail");
                throw;
            }
        }

        public event EventHandler Disconnected;
        private readonly JoinBlock<TcpClient, byte[]> _sendBlock = new JoinBlock<TcpClient, byte[]>();
        private readonly BufferBlock<T> _receiveBlock = new BufferBlock<T>();
        private ActionBlock<Tuple<TcpClient, byte[]>> _sendWorkersBlock;
        private TransformBlock<TcpClient, T> _receiveWorkersBlock;
        private readonly PackageExtractor _packageExtractor;
        private TcpClient _socketClient;

        public ForeverTcpSocketClient(PackageExtractor packageExtractor)
        {
            _packageExtractor = packageExtractor;
        }

        public async void Start(string host, int port)
        {
            // Linking connects the join output to the sender and the receive worker to the buffer;
            // ConnectAsync then feeds a client into both loops.
            _sendWorkersBlock = new ActionBlock<Tuple<TcpClient, byte[]>>(tpl => Sender(tpl.Item1, tpl.Item2));
            _sendBlock.LinkTo(_sendWorkersBlock);
            _receiveWorkersBlock = new TransformBlock<TcpClient, T>(cl => Receiver(cl));
            _receiveWorkersBlock.LinkTo(_receiveBlock);
            await ConnectAsync(host, port);
        }

        /// <summary>
        /// The client goes first to the receive loop and then to the send join. Any failure raises
        /// Disconnected and returns false instead of throwing.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port)
        {
            try
            {                
                var client = await ConnectAsync(host, port, CancellationToken.None);
                
                await _receiveWorkersBlock.SendAsync(client);

                await _sendBlock.Target1.SendAsync(client);
                _socketClient = client;
                return true;
            }catch (Exception){
                Disconnected?.Invoke(this, EventArgs.Empty);
                return false;
            }
        }

        /// <summary>
        /// Only disposes the current client. Pending reads on it then fail and end the receive
        /// loop, and a failing write raises Disconnected in Sender.
        /// </summary>
        public async Task ReconnectAsync()
        {
            await Task.Run(() => _socketClient?.Dispose());
        }

        /// <summary>
        /// Data posted before a client is available waits in the join until a client arrives.
        /// </summary>
        public void Send(byte[] data)
        {
            _sendBlock.Target2.Post(data);
        }

        /// <summary>
        /// ReceiveAsync throws TimeoutException on timeout. A default(T) value means the receive
        /// loop stopped on an error.
        /// </summary>
        public async Task<T> Receive(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await _receiveBlock.ReceiveAsync(timeout, cancellationToken);
        }

        /// <summary>
        /// On failure the client is not reposted, so queued payloads wait until ConnectAsync
        /// supplies a new client.
        /// </summary>
        private async Task Sender(TcpClient client, byte[] data)
        {
            try
            {
                await client.GetStream().WriteAsync(data, 0, data.Length);
                _sendBlock.Target1.Post(client);
            }
            catch (Exception )
            {
                await Task.Run(() => client.Dispose());
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// An exception yields default(T) and the client is not reposted, which ends the read loop
        /// without raising Disconnected.
        /// </summary>
        private async Task<T> Receiver(TcpClient client)
        {
            try {
                var package = await _packageExtractor(client.GetStream());
                _receiveWorkersBlock.Post(client);
                return package;
            }catch(Exception){
                return default(T);
            }
        }
    }
}
