/*
 * Converts integers to and from big-endian (network order) byte arrays, and adds
 * BinaryWriter/BinaryReader helpers that the message types use for length-prefixed and fixed-size
 * fields. The conversions reverse BitConverter's output on little-endian hosts, so the wire order
 * is the same on every platform.
 */
using System.IO;
using System.Linq;

namespace StoryPlayer.Core
{
    internal static class EndianHelper
    {
        /// <summary>
        /// Gives the most significant byte first, e.g. 0x01020304 becomes {01, 02, 03, 04}; the
        /// other integer overloads below follow the same pattern for their own widths.
        /// </summary>
        internal static byte[] ToByteArray(this int x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        internal static byte[] ToByteArray(this uint x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        internal static byte[] ToByteArray(this short x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        internal static byte[] ToByteArray(this long x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        internal static byte[] ToByteArray(this ushort x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        internal static byte[] ToByteArray(this ulong x)
        {
            var r = System.BitConverter.GetBytes(x);
            if (System.BitConverter.IsLittleEndian)
                r = r.Reverse().ToArray();
            return r;
        }

        /// <summary>
        /// Always one byte: the enum value cast to byte.
        /// </summary>
        internal static byte[] ToByteArray(this KeyMsgType t)
        {
            return new byte[] {(byte) t};
        }

        /// <summary>
        /// The array must hold exactly sizeof(T) big-endian bytes: it is reversed whole on
        /// little-endian hosts, so extra bytes would shift the value. Other types throw.
        /// </summary>
        internal static T ToIntegeral<T>(this byte[] e) where T : struct
        {
            var type = typeof (T);
            if (System.BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();

            if (type == typeof (ushort))
                return (T)(object)System.BitConverter.ToUInt16(e, 0);
            if (type == typeof (short))
                return (T)(object)System.BitConverter.ToInt16(e, 0);
            if (type == typeof (uint))
                return (T)(object)System.BitConverter.ToUInt32(e, 0);
            if (type == typeof (int))
                return (T)(object)System.BitConverter.ToInt32(e, 0);
            if (type == typeof (ulong))
                return (T)(object)System.BitConverter.ToUInt64(e, 0);
            if (type == typeof (long))
                return (T)(object)System.BitConverter.ToInt64(e, 0);
            throw new LocalKeyMsgException("Type");
        }

        /// <summary>
        /// The prefix is one byte, so callers must keep arrays at 0 to 255 bytes; for example, a
        /// 10-byte array is written as 11 bytes starting with 0x0A.
        /// </summary>
        internal static void WriteArrayWithLength(this BinaryWriter w, byte[] b)
        {
            w.Write((byte) b.Length);
            w.Write(b);
        }

        /// <summary>
        /// ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        /// read is turned into an EndOfStreamException here, and a truncated field never reaches
        /// the parser.
        /// </summary>
        internal static byte[] ReadFixedBytes(this BinaryReader r, int count)
        {
            var b = r.ReadBytes(count);
            if (b.Length != count)
                throw new EndOfStreamException();
            return b;
        }
    }
}
