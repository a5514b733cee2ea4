using System;
using System.Linq;
using System.IO;
using storyplayer;

namespace StoryPlayer.Core
{
    static class EndianHelper
    {

        /// <summary>
        /// Convert int to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this int x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert uint to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this uint x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert short to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this short x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if(BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert long to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this long x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert ushort to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this ushort x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert ulong to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="x">The value.</param>
        internal static byte[] ToByteArray(this ulong x)
        {
            byte[] e = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();
            return e;
        }

        /// <summary>
        /// Convert message type to byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="t">The message type.</param>
        internal static byte[] ToByteArray(this KeyMsgType t)
        {
            return new byte[] { (byte)t };
        }

        /// <summary>
        /// Converts the byte array to integral.
        /// </summary>
        /// <returns>The byte array to integral.</returns>
        /// <param name="e">The big-endian bytes.</param>
        /// <typeparam name="T">The integral type.</typeparam>
        internal static object ToIntegeral<T>(this byte[] e) where T : struct
        {
            Type ts = typeof(T);
            if (BitConverter.IsLittleEndian)
                e = e.Reverse().ToArray();

            if (ts == typeof(ushort))
                return BitConverter.ToUInt16(e, 0);

            if (ts == typeof(short))
                return BitConverter.ToInt16(e, 0);

            if (ts == typeof(uint))
                return BitConverter.ToUInt32(e, 0);

            if (ts == typeof(int))
                return BitConverter.ToInt32(e, 0);

            if (ts == typeof(ulong))
                return BitConverter.ToUInt64(e, 0);

            if (ts == typeof(long))
                return BitConverter.ToInt64(e, 0);

            throw new LocalKeyMsgException("Type");
        }

        /// <summary>
        /// Writes the array with length.
        /// </summary>
        /// <param name="w">The writer.</param>
        /// <param name="b">The bytes to write.</param>
        internal static void WriteArrayWithLength(this BinaryWriter w, byte[] b)
        {
            w.Write((byte)b.Length);
            w.Write(b);
        }

        /// <summary>
        /// Reads the fixed bytes.
        /// </summary>
        /// <returns>The fixed bytes.</returns>
        /// <param name="r">The reader.</param>
        /// <param name="count">The number of bytes to read.</param>
        internal static byte[] ReadFixedBytes(this BinaryReader r, int count)
        {
            byte[] b = r.ReadBytes(count);
            if (b.Length != count)
                throw new EndOfStreamException();
            return b;
        }

    }
}
