using System;
using System.Linq;
using System.Text;
using System.IO;

namespace StoryPlayer.Core
{
    internal static class EndianHelper
    {
        /// <summary>
        /// Returns the value big-endian on any host, so 1 becomes 00 00 00 01. The other overloads
        /// follow the same rule at their own widths.
        /// </summary>
        internal static byte[] ToByteArray(this int x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }


        internal static byte[] ToByteArray(this uint x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }


        internal static byte[] ToByteArray(this Int16 x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }

        internal static byte[] ToByteArray(this Int64 x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }

        internal static byte[] ToByteArray(this UInt16 x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }

        internal static byte[] ToByteArray(this UInt64 x)
        {
            Byte[] b = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
            {
                b = b.Reverse().ToArray();
            }

            return b;
        }

        internal static byte[] ToByteArray(this KeyMsgType t)
        {
            return new byte[1] { (byte)t };
        }


        /// <summary>
        /// Expects big-endian bytes, exactly as many as T is wide. The whole array is reversed
        /// before reading at offset 0, so extra bytes would shift which ones are read. The caller's
        /// array is not changed. The result is boxed and must be cast. Any T other than the six
        /// integer types throws.
        /// </summary>
        internal static object ToIntegeral<T>(this byte[] e) where T : struct
        {
            Type t = typeof(T);
            if (BitConverter.IsLittleEndian)
            {
                e = e.Reverse().ToArray();
            }

            if (t == typeof(UInt16))
            {
                return BitConverter.ToUInt16(e, 0);
            }
            else if (t == typeof(Int16))
            {
                return BitConverter.ToInt16(e, 0);
            }
            else if (t == typeof(UInt32))
            {
                return BitConverter.ToUInt32(e, 0);
            }
            else if (t == typeof(Int32))
            {
                return BitConverter.ToInt32(e, 0);
            }
            else if (t == typeof(UInt64))
            {
                return BitConverter.ToUInt64(e, 0);
            }
            else if (t == typeof(Int64))
            {
                return BitConverter.ToInt64(e, 0);
            }
            else
            {
                throw new LocalKeyMsgException("Type");
            }
        }


        internal static void WriteArrayWithLength(this BinaryWriter w, byte[] b)
        {
            // The length prefix is one byte, so arrays must be 0–255 long. A 300-byte array would
            // get prefix 44 but still write all 300 bytes.
            w.Write((byte)b.Length);
            w.Write(b);
        }

        internal static byte[] ReadFixedBytes(this BinaryReader r, Int32 count)
        {
            // ReadBytes returns a shorter array at end of stream instead of throwing, so the check
            // below turns a short read into EndOfStreamException.
            Byte[] b = r.ReadBytes(count);

            if (b.Length != count)
            {
                throw new EndOfStreamException();
            }

            return b;
        }

    }
}
