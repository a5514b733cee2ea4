// Stands in for MsgPack.Cli (not served by any registry): the members that RpcMsg and MsgPackRpcMsg
// call, written from those callers. The encoding is handed on to the MessagePack package.
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using MessagePack;
using MessagePack.Resolvers;

namespace MsgPack
{
    public interface IPackable
    {
        void PackToMessage(Packer packer, PackingOptions options);
    }

    public interface IUnpackable
    {
        void UnpackFromMessage(Unpacker unpacker);
    }

    public class PackingOptions
    {
    }

    public class InvalidMessagePackStreamException : Exception
    {
        public InvalidMessagePackStreamException(string message) : base(message) { }
    }

    public class MessageTypeException : Exception
    {
        public MessageTypeException(string message) : base(message) { }
    }

    /// <summary>
    /// One read entry: a scalar, or the item count of an array or map header.
    /// </summary>
    public struct MessagePackObject
    {
        private readonly object _value;

        public MessagePackObject(object value)
        {
            _value = value;
        }

        public int AsInt32()
        {
            if (_value is int || _value is long || _value is ulong)
                return Convert.ToInt32(_value);
            throw new MessageTypeException($"not an integer: {this}");
        }

        /// <summary>
        /// nil is null, str a string, bin a byte[], integers long (ulong above long's range),
        /// float32 float, float64 double.
        /// </summary>
        public object ToObject()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value?.ToString() ?? "nil";
        }
    }

    /// <summary>
    /// Writes to a stream. Values are packed by their runtime type; class objects become maps keyed
    /// by member name (SerializationMethod.Map, the method the code sets).
    /// </summary>
    public class Packer
    {
        private readonly Stream _stream;

        internal Packer(Stream stream)
        {
            _stream = stream;
        }

        public Packer PackArrayHeader(int length)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var writer = new MessagePackWriter(buffer);
            writer.WriteArrayHeader(length);
            writer.Flush();
            _stream.Write(buffer.WrittenSpan);
            return this;
        }

        public Packer Pack(object value)
        {
            try
            {
                _stream.Write(global::MessagePack.MessagePackSerializer.Serialize(value?.GetType() ?? typeof(object), value,
                    ContractlessStandardResolver.Options));
            }
            catch (MessagePackSerializationException e)
            {
                throw new SerializationException("cannot pack " + value, e);
            }
            return this;
        }
    }

    /// <summary>
    /// Reads a stream one entry at a time and takes from it exactly the bytes of that entry, so the
    /// stream's position stays right after the last entry read. On an array or map header the entry
    /// is the item count, and the items follow as the next entries.
    /// </summary>
    public class Unpacker
    {
        private readonly Stream _stream;

        private Unpacker(Stream stream)
        {
            _stream = stream;
        }

        public static Unpacker Create(Stream stream)
        {
            return new Unpacker(stream);
        }

        public bool IsArrayHeader { get; private set; }

        public bool IsMapHeader { get; private set; }

        public MessagePackObject LastReadData { get; private set; }

        /// <summary>
        /// False at the end of the stream; a stream that ends inside an entry throws
        /// InvalidMessagePackStreamException.
        /// </summary>
        public bool Read()
        {
            var code = _stream.ReadByte();
            if (code < 0)
                return false;
            var (size, lengthSize) = Layout((byte)code);
            var lengthBytes = ReadExactly(lengthSize);
            var token = new[] { (byte)code }.Concat(lengthBytes).Concat(ReadExactly(size + BigEndian(lengthBytes))).ToArray();
            IsArrayHeader = code >= 0x90 && code <= 0x9f || code == 0xdc || code == 0xdd;
            IsMapHeader = code >= 0x80 && code <= 0x8f || code == 0xde || code == 0xdf;
            if (IsArrayHeader || IsMapHeader)
                LastReadData = new MessagePackObject(token.Length == 1 ? code & 0x0f : (int)BigEndian(token.Skip(1)));
            else
                LastReadData = new MessagePackObject(Scalar(token));
            return true;
        }

        public bool ReadObject(out MessagePackObject result)
        {
            var read = Read();
            result = LastReadData;
            return read;
        }

        /// <summary>
        /// The bytes after the first one: a fixed part, and a length field giving the size of the
        /// data after it (str, bin, ext).
        /// </summary>
        private static (int size, int lengthSize) Layout(byte code)
        {
            if (code <= 0x9f || code >= 0xe0)
                return (0, 0);
            if (code <= 0xbf)
                return (code & 0x1f, 0);
            switch (code)
            {
                case 0xc4: case 0xd9: return (0, 1);
                case 0xc5: case 0xda: return (0, 2);
                case 0xc6: case 0xdb: return (0, 4);
                case 0xc7: return (1, 1);
                case 0xc8: return (1, 2);
                case 0xc9: return (1, 4);
                case 0xcc: case 0xd0: return (1, 0);
                case 0xcd: case 0xd1: case 0xdc: case 0xde: return (2, 0);
                case 0xca: case 0xce: case 0xd2: case 0xdd: case 0xdf: return (4, 0);
                case 0xcb: case 0xcf: case 0xd3: return (8, 0);
                case 0xd4: case 0xd5: case 0xd6: case 0xd7: case 0xd8: return (1 + (1 << (code - 0xd4)), 0);
                case 0xc1: throw new MessageTypeException("0xc1 is not a type");
                default: return (0, 0);
            }
        }

        private static long BigEndian(System.Collections.Generic.IEnumerable<byte> bytes)
        {
            return bytes.Aggregate(0L, (n, b) => n << 8 | b);
        }

        private byte[] ReadExactly(long count)
        {
            var bytes = new byte[count];
            for (var done = 0; done < count;)
            {
                var n = _stream.Read(bytes, done, bytes.Length - done);
                if (n == 0)
                    throw new InvalidMessagePackStreamException("the stream ends inside an entry");
                done += n;
            }
            return bytes;
        }

        private static object Scalar(byte[] token)
        {
            var reader = new MessagePackReader(token);
            switch (reader.NextMessagePackType)
            {
                case MessagePackType.Nil: return null;
                case MessagePackType.Boolean: return reader.ReadBoolean();
                case MessagePackType.Integer:
                    return reader.NextCode == MessagePackCode.UInt64 && token[1] >= 0x80 ? (object)reader.ReadUInt64() : reader.ReadInt64();
                case MessagePackType.Float:
                    return reader.NextCode == MessagePackCode.Float32 ? (object)reader.ReadSingle() : reader.ReadDouble();
                case MessagePackType.String: return reader.ReadString();
                case MessagePackType.Binary: return reader.ReadBytes()?.ToArray();
                default: throw new MessageTypeException("unsupported type: " + reader.NextMessagePackType);
            }
        }
    }
}
