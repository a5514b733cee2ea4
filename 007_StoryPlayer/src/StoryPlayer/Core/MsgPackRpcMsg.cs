/*
 * Turns RPC requests, responses and notifications into MessagePack bytes and back. Each Init
 * overload builds an RpcMsg field array in _rpcMsg and sets Type, and Serialize writes that
 * message to a stream. PackRpcMsg packs a request directly without touching _rpcMsg. To read,
 * callers append incoming bytes with AddMsgData and call UnpackRpcMsg repeatedly. Each successful
 * call decodes one whole message starting at the saved _readPos, converts it with ZlibDictionary
 * and moves _readPos past it. A false result means the buffered bytes do not yet hold a complete
 * message.
 */
using System;
using System.Runtime.Serialization;
using System.IO;
using MsgPack;
using MsgPack.Serialization;

namespace StoryPlayer.Core
{
    public class MsgPackRpcMsg : IMsgPackRpcMsg
    {
        private readonly MessagePackSerializer<RpcMsg> _serializer;
        private readonly Unpacker _unpacker;
        private RpcMsg _rpcMsg;
        private readonly StrangeStream _msgStream = new StrangeStream();
        private long _readPos;

        public byte[] ZlibDictionary { get; set; }

        public RpcMsgType Type { get; set; }

        public MsgPackRpcMsg ()
        {
            // Stays at -1 until one of the Init methods overwrites it.
            Type = (RpcMsgType)(-1);            
            // serializer
            SerializationContext.Default.SerializationMethod = SerializationMethod.Map;
            _serializer = MessagePackSerializer.Get<RpcMsg> ();
            _rpcMsg = null;

            _unpacker = Unpacker.Create (_msgStream);
        }

        public bool Init(RpcRequest request)
        {
            if (request == null) {
                throw new ArgumentNullException ("request");
            }
            _rpcMsg = new RpcMsg ((int)request.Type);
            _rpcMsg.Fields = new object[3];
            _rpcMsg.Fields [0] = request.Id;
            _rpcMsg.Fields [1] = request.Method;
            if (request.Params != null) {
                // The copy is a fresh array, so replacing elements of request.Params later does
                // not change the message.
                _rpcMsg.Fields [2] = new object[request.Params.Length];
                Array.Copy (request.Params, (Array)_rpcMsg.Fields [2], request.Params.Length);
            }
            else {
                // A null Params becomes an empty array, so field 2 always holds an array.
                _rpcMsg.Fields [2] = new object[0];
            }
            Type = RpcMsgType.Request;
            return true;
        }

        public bool Init(RpcResponse response)
        {
            if (response == null) {
                throw new ArgumentNullException ("response");
            }
            _rpcMsg = new RpcMsg ((int)response.Type);
            _rpcMsg.Fields = new object[3];
            _rpcMsg.Fields [0] = response.Id;
            _rpcMsg.Fields [1] = response.Error;
            _rpcMsg.Fields [2] = response.Result;
            Type = RpcMsgType.Response;
            return true;
        }

        public bool Init(RpcNotify notify)
        {
            if (notify == null) {
                throw new ArgumentNullException ("notify");
            }
            _rpcMsg = new RpcMsg ((int)notify.Type);
            // Notify parameters are flattened after the method rather than nested. With two params
            // the fields are [method, p0, p1], a length of 3.
            var paramsLen = notify.Params != null ? 1 + notify.Params.Length : 1;
            _rpcMsg.Fields = new object[paramsLen];
            _rpcMsg.Fields [0] = notify.Method;
            if (notify.Params != null) {
                Array.Copy (notify.Params, 0, _rpcMsg.Fields, 1, notify.Params.Length);
            }
            Type = RpcMsgType.Notify;
            return true;
        }
        // deserialize

        public void AddMsgData(byte[] buffer, int offset, int count)
        {
            _msgStream.Write (buffer, offset, count);
        }

        public bool UnpackRpcMsg(out IRpcPacket packet)
        {
            // caller feed us after return true.
            lock (this) {
                // Reading restarts at the offset saved after the last whole message; the writes
                // from AddMsgData may leave Position elsewhere.
                _msgStream.Position = _readPos;
                try {
                    // False means no complete object is available yet; _readPos stays put, so the
                    // next call retries from the same start once more bytes arrive.
                    if (!_unpacker.Read ()) {
                        packet = null;
                        return false;
                    }
                    _rpcMsg = _serializer.UnpackFrom (_unpacker);
                } catch (System.Exception e) {
                    // A malformed or truncated stream is treated like incomplete data: it returns
                    // false instead of throwing.
                    if (e is global::MsgPack.InvalidMessagePackStreamException) {
                        packet = null;
                        return false;
                    } else if (e is global::MsgPack.MessageTypeException
                               || e is System.Runtime.Serialization.SerializationException) {
                        // Type and serialization failures become DeserializeRpcException; any
                        // other failure becomes LocalRpcException.
                        throw new DeserializeRpcException ("UnpackRpcMsg: ", e);
                    } else {
                        throw new LocalRpcException ("UnpackRpcMsg: ", e);
                    }

                }
                packet = _rpcMsg.ToRpcPacket (ZlibDictionary);

                // POST: Forget everything messages.
                _readPos = _msgStream.Position;
                // _readPos is saved before ForgetBefore, so the next call starts right after the
                // message just decoded.
                _msgStream.ForgetBefore ();
            }
            return true;
        }

        // serialization

        public byte[] PackRpcMsg(RpcRequest request)
        {
            if (request == null) {
                throw new ArgumentNullException ("request");
            }
            var rpcMsg = new RpcMsg ((int)request.Type);
            // Unlike Init, Params goes in as given, including null. A local RpcMsg is used, so
            // _rpcMsg and Type are left unchanged.
            rpcMsg.Fields = new object[] { request.Id, request.Method, request.Params };

            try {
                return _serializer.PackSingleObject (rpcMsg);
            } catch (SerializationException e) {
                throw new SerializeRpcException ("can't pack rpc msg", e);
            }
        }

        public void Serialize(Stream stream)
        {
            try {
                // Packs whatever _rpcMsg the last Init or UnpackRpcMsg left; before either has run
                // it is null.
                _serializer.Pack (stream, _rpcMsg);
            } catch (SerializationException e) {
                throw new SerializeRpcException ("can't pack rpc msg", e);
            }

        }
    }
}
