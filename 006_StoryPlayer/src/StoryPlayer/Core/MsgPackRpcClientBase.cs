/*
 * Pairs outgoing MessagePack RPC calls with their responses over a transport that subclasses
 * supply through SendAsync, ReceiveAsync and the connect methods. CallAsync stores a
 * TaskCompletionSource under a new id in a concurrent dictionary and sends the request. Loop has
 * to be running for responses to be seen: it unpacks received bytes and either completes the
 * matching source through ProcessResponse or raises the notification event. Whichever of the
 * response, the timeout or CancelCall removes a dictionary entry first settles the call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    /// <summary>
    /// message pack base client
    /// </summary>
    public abstract class MsgPackRpcClientBase : IMsgPackRpcClient
    {
        /// <summary>
        /// response task source
        /// </summary>
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<object>> _rpcTaskSources2;

        /// <summary>
        /// client connected
        /// </summary>
        public bool Connected { get; protected set; }

        /// <summary>
        /// remote host
        /// </summary>
        public abstract string Host { get; set; }

        /// <summary>
        /// remote port
        /// </summary>
        public abstract int Port { get; set; }
        
        /// <summary>
        /// call timeout
        /// </summary>
        public int ReceiveTimeout { get; set; }

        /// <summary>
        /// packer
        /// </summary>
        private readonly IMsgPackRpcMsg _packer;

        /// <summary>
        /// unpacker
        /// </summary>
        private readonly IMsgPackRpcMsg _unpacker;

        /// <summary>
        /// Raised on the receive loop's thread for each notification packet, when a handler is
        /// attached.
        /// </summary>
        public event EventHandler<RpcNotify> RpcNotifyEventHandle;

        /// <summary>
        /// Reads and writes the unpacker's dictionary only; the packer is left unchanged.
        /// </summary>
        public byte[] ZlibDictionary {
            get { return _unpacker.ZlibDictionary; }
            set { _unpacker.ZlibDictionary = value; }
        }

        public MsgPackRpcClientBase(IMsgPackRpcMsg packer, IMsgPackRpcMsg unpacker)
        {
            _rpcTaskSources2 = new ConcurrentDictionary<uint, TaskCompletionSource<object>>();
            Connected = false;
            // Seconds, since CallAsync converts it with TimeSpan.FromSeconds.
            ReceiveTimeout = 10;
            _packer = packer;
            _unpacker = unpacker;
        }

        public void CheckConnected()
        {
            if (Connected)
                return;
            throw new ConnectRpcException("not connected");
        }

        public void CancelCall(Task<object> callTask)
        {
            if (callTask == null) throw new ArgumentNullException("callTask");
            // The pending source is looked up under the task's Id; when no entry has that key the
            // method returns without effect.
            var id = (uint)callTask.Id;
            if (!_rpcTaskSources2.TryRemove(id, out var tcs))
                return;            
            tcs.TrySetCanceled();
        }

        public async Task<object> CallAsync(string method, params object[] mdParams)
        {
            if (method == null)
                throw new ArgumentNullException("method");
            CheckConnected();

            var id = GetNewId();
            var req = new RpcRequest(id, method, mdParams);
            // Registered before sending so that a response arriving right after the send still
            // finds its entry.
            var tcs = new TaskCompletionSource<object>();

            //add task before send
            if (!(_rpcTaskSources2.TryAdd(id, tcs)))
                throw new Exception("the id should be unique");            

            var buffer = _packer.PackRpcMsg(req);
            try
            {
                await SendAsync(buffer);
            }
            catch (Exception e)
            {
                // Dropping the entry keeps a failed send from leaving behind a source that nothing
                // would complete.
                _rpcTaskSources2.TryRemove(id, out tcs);
                throw new LocalRpcException("send error", e);
            }

            // The timer starts only after the send completes, so send time does not count against
            // ReceiveTimeout. If the response already won, TrySetException has no effect.
            // Disposed when the call ends, so its timer does not outlive the call.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ReceiveTimeout) );
            // The callback also removes the entry, so a response arriving after the timeout is
            // discarded by ProcessResponse.
            cts.Token.Register(() => {
                tcs.TrySetException(new TimeoutRpcException(method + " timeout"));
                _rpcTaskSources2.TryRemove(id, out tcs);
            });

            // Completes with the response result, or throws the remote error, the timeout, or the
            // cancellation from CancelCall.
            return await tcs.Task;
        }

        public async Task Loop()
        {
            CheckConnected();
            // One 2048-byte buffer is reused for every read, so each chunk is handed to the
            // unpacker before the next ReceiveAsync.
            var buffer = new byte[2048];
            try
            {
                await Task.Run( async () =>
                {
                    while (true)
                    {
                        var nBytes = await ReceiveAsync(buffer);
                        // A zero-byte read means the peer closed the connection.
                        if (nBytes == 0) throw new ConnectRpcException("be disconnected");

                        //according to the documation, Unpacker is not thread safe
                        _unpacker.AddMsgData(buffer, 0, nBytes);
                        IRpcPacket packet;
                        // Drains every complete message now available; packet types other than
                        // responses and notifications are dropped.
                        while (_unpacker.UnpackRpcMsg(out packet))
                        {
                            switch (packet.Type)
                            {
                                case RpcMsgType.Response:
                                    ProcessResponse(packet as RpcResponse);
                                    break;
                                case RpcMsgType.Notification:
                                    if (RpcNotifyEventHandle != null)
                                        RpcNotifyEventHandle(this, packet as RpcNotify);
                                    break;
                            }
                        }
                    }
                });

            }
            catch (ObjectDisposedException e)
            {
                // A disposed transport is reported as a connection error.
                throw new ConnectRpcException(e.Message, e);
            }
            finally
            {
               // Runs on every exit from the loop, including the disconnect error above.
               await DisconnectAsync();
            }
        }

        public abstract Task ConnectAsync();
        public abstract Task DisconnectAsync();
        public abstract bool IsConnected();
        protected abstract Task SendAsync(byte[] buffer);
        protected abstract Task<int> ReceiveAsync(byte[] buffer);

        /// <summary>
        /// A response with an unknown id, such as one for a call that timed out or was cancelled,
        /// is ignored.
        /// </summary>
        private void ProcessResponse(RpcResponse response)
        {
            if (!_rpcTaskSources2.TryRemove(response.Id, out var tcs))
            {
                return;
            }

            if (response.Error != null)
            {
                tcs.TrySetException(RemoteRpcException.FromRpc(response.Error));
            }
            else
            {
                tcs.TrySetResult(response.Result);
            }
        }

        /// <summary>
        /// Static, so ids are shared across all client instances in the process. Past int.MaxValue
        /// the counter wraps to int.MinValue, which the uint cast turns into 2147483648, so ids
        /// keep rising to 4294967295 and then restart at 0.
        /// </summary>
        private static int _id = 0;

        private uint GetNewId()
        {
            return (uint)Interlocked.Increment(ref _id);
        }
    }
}
