/*
 * Models MessagePack RPC packets and converts them to and from the wire. RpcRequest, RpcResponse
 * and RpcNotify are typed views; RpcMsg is the raw form, an array whose first item is the numeric
 * type and whose other items are Fields. UnpackFromMessage reads such an array, turning nested
 * maps and arrays into Dictionary<object, object> and object[] trees. ToRpcPacket then builds the
 * typed packet for that type, first decompressing a compressed response's result with zlib.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsgPack;
using MsgPack.Serialization;
using System.IO;
using System.Threading;

namespace StoryPlayer.Core
{
    /// <summary>
    /// rpc request
    /// </summary>
    public class RpcRequest : IRpcPacket
    {
        /// <summary>
        /// package type
        /// </summary>
        public RpcMsgType Type => RpcMsgType.Request;

        /// <summary>
        /// req or rep id
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// reuqest method
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Params keeps the caller's array itself, unlike RpcNotify, which copies it.
        /// </summary>
        public RpcRequest(uint id, string method, params object[] mdParams)
        {
            Id = id;
            Method = method;
            Params = mdParams;
        }

        /// <summary>
        /// service method params, can be any type
        /// </summary>
        public object[] Params { get; set; }

    }    

    /// <summary>
    /// rpc response
    /// </summary>
    public class RpcResponse : IRpcPacket
    {
        /// <summary>
        /// package type
        /// </summary>
        public RpcMsgType Type => RpcMsgType.Response;
        
        /// <summary>
        /// req or rep id
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// client RpcRequest object or server error description
        /// </summary>
        public object Error { get; set; }

        /// <summary>
        /// return value of method , can be any type
        /// </summary>
        public object Result { get; set; }

        public RpcResponse(uint id, object error, object result)
        {
            Id = id;
            Error = error;
            Result = result;
        }

    }

    /// <summary>
    /// rpc notification message
    /// </summary>
    public class RpcNotify : IRpcPacket
    {
        /// <summary>
        /// package type
        /// </summary>
        public RpcMsgType Type => RpcMsgType.Notification;

        /// <summary>
        /// request method
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// service method params, can be any type
        /// </summary>
        public object[] Params { get; set; }

        public RpcNotify(string method, params object[] mdParams)
        {
            Method = method;
            // A null or empty argument list leaves Params null rather than an empty array.
            if (mdParams != null && mdParams.Length > 0)
            {
                Params = new object[mdParams.Length];
                Array.Copy(mdParams, Params, Params.Length);
            }
        }
    }
    
    /// <summary>
    /// rpc message of all types : create , unpack
    /// </summary>
    public class RpcMsg : IPackable, IUnpackable
    {
        /// <summary>
        /// message type : request ,  Response Or Notify
        /// </summary>
        public int Type {get; set; }

        /// <summary>
        /// request or response : all fields ; Notify : method followed by params
        /// </summary>
        public object[] Fields { get; set; }

        /// <summary>
        /// Parameterless form for UnpackFromMessage to fill.
        /// </summary>
        public RpcMsg()
        {
            
        }

        public RpcMsg(int type, params object[] fields)
        {
            Type = type;
            Fields = null;
            // The references are copied into a new array, so later changes to the caller's array
            // slots don't reach this message.
            if (fields != null && fields.Length > 0)
            {
                Fields = new object[fields.Length];
                Array.Copy(fields, Fields, Fields.Length);
            }
        }

        public RpcMsgType MsgType
        {
            get
            {
                var t = (RpcMsgType)Type;
                // Type numbers outside RpcMsgType map to Unknow, which ToRpcPacket rejects.
                return System.Enum.IsDefined(typeof(RpcMsgType), t) ? t : RpcMsgType.Unknow;
            }
        }


        /// <summary>
        /// pack to stream
        /// </summary>
        /// <param name="packer"></param>
        public void PackToMessage(Packer packer, PackingOptions options)
        {
            // Writes an array of Type followed by every field, so null Fields gives a one-item
            // array; for a response the array is [type, id, error, result].
            var lenArr = Fields == null ? 1 : 1 + Fields.Length;
            packer.PackArrayHeader(lenArr);
            packer.Pack(Type);
            if (Fields == null) return;
            foreach (var field in Fields)
            {
                packer.Pack(field);
            }
        }

        /// <summary>
        /// unpack from stream
        /// </summary>
        /// <param name="unpacker"></param>
        public void UnpackFromMessage(Unpacker unpacker)
        {
            // Accepts only an array of at least two items: the type and one field.
            if (!unpacker.IsArrayHeader)
                throw MsgPack.Serialization.SerializationExceptions.NewIsNotArrayHeader();

            var itemsCount = UnpackHelpers.GetItemsCount(unpacker);
            if (itemsCount < 2)
                throw MsgPack.Serialization.SerializationExceptions.NewUnexpectedArrayLength
                    (2, UnpackHelpers.GetItemsCount(unpacker));


            MessagePackObject mpObj;
            if (!unpacker.ReadObject(out mpObj))
                throw new InvalidMessagePackStreamException("Type");
            Type = mpObj.AsInt32();

            // Fields receives every item after the type, each unpacked by UnpackObject.
            var fields = new List<object>();
            for (var i = 1; i < itemsCount; i++)
            {
                fields.Add(UnpackObject(unpacker));
            }
            Fields = fields.ToArray();
        }

        /// <summary>
        /// Reads one value; when the read lands on a map or array header, the value is taken as its
        /// item count and the items are read recursively, otherwise it is converted with ToObject.
        /// </summary>
        private object UnpackObject(Unpacker unpacker)
        {
            object f;
            MessagePackObject mpObj;
            if (!unpacker.ReadObject(out mpObj))
                throw new InvalidMessagePackStreamException("field" + 1);
            if (unpacker.IsMapHeader)
            {
                f = UnpackMap(unpacker, mpObj.AsInt32());
            }
            else if (unpacker.IsArrayHeader)
            {
                f = UnpackArray(unpacker, mpObj.AsInt32());
            }
            else
            {
                f = mpObj.ToObject();
            }
            return f;
        }

        /// <summary>
        /// Builds an object[] of arrLen items, recursing into nested arrays and maps the same way.
        /// </summary>
        private object UnpackArray(Unpacker unpacker, int arrLen)
        {
            var aObj = new List<object>();
            for (var i = 0; i < arrLen; i++)
            {
                MessagePackObject mpObj;
                if (!unpacker.ReadObject(out mpObj))
                    throw new InvalidMessagePackStreamException("Array" + i);
                if (unpacker.IsArrayHeader)
                {
                    aObj.Add(UnpackArray(unpacker, mpObj.AsInt32()));
                }
                else if (unpacker.IsMapHeader)
                {
                    aObj.Add(UnpackMap(unpacker, mpObj.AsInt32()));
                }
                else
                {
                    aObj.Add(mpObj.ToObject());
                }
            }
            return aObj.ToArray();
        }

        /// <summary>
        /// Builds a dictionary of mapLen pairs; keys go through ToObject, while values recurse like
        /// array items.
        /// </summary>
        private object UnpackMap(Unpacker unpacker, int mapLen)
        {
            var mapObj = new Dictionary<object, object>();
            for (var i = 0; i < mapLen; i++)
            {
                MessagePackObject mpKey;
                if (!unpacker.ReadObject(out mpKey))
                    throw new InvalidMessagePackStreamException("Map key" + i);

                MessagePackObject mpVal;
                if (!unpacker.ReadObject(out mpVal))
                    throw new InvalidMessagePackStreamException("Map val" + i);

                object val;
                if (unpacker.IsMapHeader)
                {
                    val = UnpackMap(unpacker, mpVal.AsInt32());
                }
                else if (unpacker.IsArrayHeader)
                {
                    val = UnpackArray(unpacker, mpVal.AsInt32());
                }
                else
                {
                    val = mpVal.ToObject();
                }

                // A duplicate key makes Add throw, which is reported as an incorrect stream with
                // the key and value in the message.
                try
                {
                    mapObj.Add(mpKey.ToObject(), val);
                }
                catch (ArgumentException ex)
                {
                    throw MsgPack.Serialization.SerializationExceptions.NewIsIncorrectStream(
                        new LockRecursionException(string.Format("key: {0}, value: {1}", mpKey.ToObject(), val), ex));
                }
            }
            return mapObj;
        }

        /// <summary>
        /// The dictionary is used only for compressed responses; any other unlisted type throws
        /// RemoteRpcException.
        /// </summary>
        public IRpcPacket ToRpcPacket(byte[] decompressDictionary = null)
        {
            switch (MsgType)
            {
                case RpcMsgType.Response:
                    return ParseToResponse();
                case RpcMsgType.Request:
                    return ParseToRequest();
                case RpcMsgType.Notification:
                    return ParseToNotify();
                case RpcMsgType.CompressedResp:
                    return ParseToDecompressResponse(decompressDictionary);
                default:
                    throw new RemoteRpcException(string.Format("unknown msg type: {0}", MsgType));
            }

        }

        public RpcRequest ParseToRequest()
        {
            // Fields are [id, method, params...]: [7, "play", 1, 2] gives id 7, method "play" and
            // params {1, 2}; Convert accepts any integer type the unpacker returns for the id.
            var reqId = Convert.ToUInt32(Fields[0]);
            var method = (string)Fields[1];
            object[] methodParams = null;
            var methodParamsLen = Fields.Length - 2;
            // With only an id and method, Params ends up null.
            if (methodParamsLen > 0)
            {
                methodParams = new object[methodParamsLen];
                Array.Copy(Fields, 2, methodParams, 0, methodParamsLen);
            }

            return new RpcRequest(reqId, method, methodParams);
        }

        /// <summary>
        /// Expects at least three fields, [id, error, result], and ignores any extra; the client
        /// treats a null error as success.
        /// </summary>
        public RpcResponse ParseToResponse()
        {
            var reqId = Convert.ToUInt32(Fields[0]);
            var error = Fields[1];
            var result = Fields[2];
            return new RpcResponse(reqId, error, result);
        }

        public RpcNotify ParseToNotify()
        {
            // Fields are [method, params...]; a message holding only the method gives null Params.
            var method = (string)Fields[0];
            object[] methodParams = null;
            var methodParamsLen = Fields.Length - 1;
            if (methodParamsLen > 0)
            {
                methodParams = new object[methodParamsLen];
                Array.Copy(Fields, 1, methodParams, 0, methodParamsLen);
            }

            return new RpcNotify(method, methodParams);
        }

        /// <summary>
        /// The result field must hold the compressed bytes; they are inflated, unpacked as a single
        /// value and written back, and Type is set to Response, so this message is changed in place
        /// before being read as a normal response.
        /// </summary>
        public RpcResponse ParseToDecompressResponse(byte[] decompressDictionary = null)
        {
            var respByte = (byte[])Fields[2];
            byte[] outbytes = null;
            ZlibHelper.Decompress(respByte, 0, respByte.Length, ref outbytes, decompressDictionary);
            Fields[2] = UnpackObject(Unpacker.Create(new MemoryStream(outbytes)));
            Type = (int)RpcMsgType.Response;
            return ParseToResponse();
        }

    }
}
