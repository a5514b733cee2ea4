#pragma warning disable 4014
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sockets.Plugin;
using Task = System.Threading.Tasks.Task;
using Dataflow = System.Threading.Tasks.Dataflow;

using Xamarin;
using StoryPlayer.Core;

namespace StoryPlayer.Core
{
    // http://blogs.msdn.com/b/pfxteam/archive/2012/10/05/how-do-i-cancel-non-cancelable-async-operations.aspx
    // http://blogs.msdn.com/b/pfxteam/archive/2012/08/02/processing-tasks-as-they-complete.aspx
    internal class ForeverTcpSocketClient<T>
    {
        /// <summary>
        /// Decoded packages wait here until Receive takes them; a failed read still posts
        /// default(T), so callers must treat that as no package.
        /// </summary>
        private readonly Dataflow.BufferBlock<T> _receiveBlock = new Dataflow.BufferBlock<T>();
        /// <summary>
        /// Pairs one socket with one payload, so a payload is written only when a socket token is
        /// available; the token is put back after each successful write.
        /// </summary>
        private readonly Dataflow.JoinBlock<TcpSocketClient, byte[]> _sendBlock = new Dataflow.JoinBlock<TcpSocketClient, byte[]>();
        private Dataflow.ActionBlock<Tuple<TcpSocketClient, byte[]>> _sendWorkersBlock;
        private Dataflow.TransformBlock<TcpSocketClient, T> _receiveWorkersBlock;
        private readonly PackageExtractor _packageExtractor;
        private TcpSocketClient _socketClient;

        /// <summary>
        /// Static and shared by every closed generic type with the same T, so connection attempts
        /// run one at a time, with at least a 50 ms gap between them.
        /// </summary>
        protected static readonly Dataflow.ActionBlock<ConnectionInfo> ConnectionWorkersBlock =
            new Dataflow.ActionBlock<ConnectionInfo>(ci => Connector(ci));

        protected class ConnectionInfo
        {
            public string Host;
            public int Port;
            public CancellationToken CancellationToken;
            public TaskCompletionSource<TcpSocketClient> CompletionSource;
        }

        /// <summary>
        /// Any failure, including a cancelled token, is passed to the waiting caller through the
        /// completion source instead of faulting the shared block.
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

        /// <summary>
        /// Only queues the attempt; the returned task completes when the worker reaches it, so
        /// callers can wait behind earlier attempts.
        /// </summary>
        protected static Task<TcpSocketClient> ConnectAsync(string host, int port, CancellationToken cancellationToken)
        {
            var completionSource = new TaskCompletionSource<TcpSocketClient>();
            var connectionInfo = new ConnectionInfo { Host = host, Port = port, CancellationToken = cancellationToken, CompletionSource = completionSource };
            ConnectionWorkersBlock.Post(connectionInfo);
            return completionSource.Task;
        }

        private static async Task AttemptConnectAsync(ConnectionInfo connectionInfo)
        {
            connectionInfo.CancellationToken.ThrowIfCancellationRequested();
            var socket = new TcpSocketClient();
            try
            {
                await socket.ConnectAsync(connectionInfo.Host, connectionInfo.Port, false);

                // Ten-second read and write timeouts, so a stalled peer ends in an exception and
                // does not block a worker forever.
                socket.ReadStream.ReadTimeout = 10000;
                socket.WriteStream.WriteTimeout = 10000;
                connectionInfo.CompletionSource.SetResult(socket);
            }
            catch (Exception e)
            {
                Insights.Report(e, "Notice", "tcp connect fail", Insights.Severity.Warning);
                throw;
            }
        }

        public event EventHandler Disconnected;

        public ForeverTcpSocketClient(PackageExtractor packageExtractor)
        {
            _packageExtractor = packageExtractor;
        }

        /// <summary>
        /// Builds the worker blocks before connecting, because ConnectAsync feeds the socket into
        /// them; calling it twice links a second set of workers to the same blocks.
        /// </summary>
        public async void Start(string host, int port)
        {
            _sendWorkersBlock = new Dataflow.ActionBlock<Tuple<TcpSocketClient, byte[]>>(tpl => Sender(tpl.Item1, tpl.Item2));
            _sendBlock.LinkTo(_sendWorkersBlock);
            _receiveWorkersBlock = new Dataflow.TransformBlock<TcpSocketClient, T>(cl=>Receiver(cl));
            _receiveWorkersBlock.LinkTo(_receiveBlock);
            await ConnectAsync(host, port);
        }

        public async Task<bool> ConnectAsync(string host, int port)
        {
            try
            {
                // CancellationToken.None means this attempt cannot be cancelled once it is queued.
                var socketClient = await ForeverTcpSocketClient<T>.ConnectAsync(host, port, CancellationToken.None);
                // Seeds the receive loop and the send token with the new socket; on failure
                // Disconnected is raised and false is returned, not thrown.
                await _receiveWorkersBlock.SendAsync(socketClient);
                await _sendBlock.Target1.SendAsync(socketClient);
                _socketClient = socketClient;
            }
            catch (Exception)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
                return false;
            }

            return true;
        }

        public async Task ReconnectAsync()
        {
            // Only closes the current socket; the pending send or read then fails, and that path
            // raises Disconnected.
            await _socketClient.DisconnectAsync();
        }

        public void Send(byte[] data)
        {
            // Data posted while no socket token is held stays queued in the join until the next
            // connect supplies one.
            _sendBlock.Target2.Post(data);
        }

        public async Task<T> Receive(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var pkg = await _receiveBlock.ReceiveAsync(timeout, cancellationToken);

            return pkg;
        }

        public delegate Task<T> PackageExtractor(TcpSocketClient client);

        private async Task Sender(TcpSocketClient client, byte[] data)
        {
            try
            {
                await client.WriteStream.WriteAsync(data, 0, data.Length);
                // Returning the socket lets the join pair it with the next queued payload; after a
                // write error it is not returned, so sending stops until a reconnect.
                _sendBlock.Target1.Post(client);
            }
            catch (Exception)
            {
                await client.DisconnectAsync();
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task<T> Receiver(TcpSocketClient client)
        {
            try
            {
                var package = await _packageExtractor(client);
                // Re-posting the socket schedules the next read, which keeps one read running per
                // connection; after a read error this is skipped and reading stops.
                _receiveWorkersBlock.Post(client);
                return package;
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
