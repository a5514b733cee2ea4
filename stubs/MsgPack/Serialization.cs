// Stands in for MsgPack.Cli's MsgPack.Serialization (not served by any registry): the members that
// RpcMsg and MsgPackRpcMsg call. Types that pack and unpack themselves (IPackable, IUnpackable).
using System;
using System.IO;
using System.Runtime.Serialization;

namespace MsgPack.Serialization
{
    public enum SerializationMethod
    {
        Array,
        Map
    }

    public class SerializationContext
    {
        public static SerializationContext Default { get; } = new SerializationContext();

        /// <summary>
        /// Set but never read in this stub; in MsgPack.Cli it chooses whether generated serializers
        /// write objects as arrays or maps.
        /// </summary>
        public SerializationMethod SerializationMethod { get; set; }
    }

    public static class MessagePackSerializer
    {
        public static MessagePackSerializer<T> Get<T>()
        {
            return new MessagePackSerializer<T>();
        }
    }

    public class MessagePackSerializer<T>
    {
        /// <summary>
        /// Only IPackable types can be packed in this stub; MsgPack.Cli also generates serializers
        /// for plain types.
        /// </summary>
        public void Pack(Stream stream, T objectTree)
        {
            ((IPackable)objectTree).PackToMessage(new Packer(stream), new PackingOptions());
        }

        public byte[] PackSingleObject(T objectTree)
        {
            using (var stream = new MemoryStream())
            {
                Pack(stream, objectTree);
                return stream.ToArray();
            }
        }

        public T UnpackFrom(Unpacker unpacker)
        {
            var result = Activator.CreateInstance<T>();
            ((IUnpackable)result).UnpackFromMessage(unpacker);
            return result;
        }
    }

    public static class UnpackHelpers
    {
        public static int GetItemsCount(Unpacker unpacker)
        {
            if (!unpacker.IsArrayHeader && !unpacker.IsMapHeader)
                throw SerializationExceptions.NewIsNotArrayHeader();
            return unpacker.LastReadData.AsInt32();
        }
    }

    public static class SerializationExceptions
    {
        public static Exception NewIsNotArrayHeader()
        {
            return new SerializationException("the unpacker is not on an array header");
        }

        public static Exception NewUnexpectedArrayLength(int expectedLength, int actualLength)
        {
            return new SerializationException($"array length {actualLength}, expected {expectedLength}");
        }

        public static Exception NewIsIncorrectStream(Exception innerException)
        {
            return new SerializationException("the stream is incorrect", innerException);
        }
    }
}
