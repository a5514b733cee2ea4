/*
 * ZlibHelper compresses and decompresses a slice of a byte array with the zlib codec, optionally
 * using a preset dictionary. Each method first validates the slice and returns an empty array for
 * a zero count. It then runs the codec in a loop that fills a scratch buffer the size of the whole
 * input array. Each filled part of the buffer is appended to a MemoryStream, which is copied into
 * the output array at the end.
 */
using System;
using System.IO;
using Ionic.Zlib;

namespace StoryPlayer
{
    /// <summary>
    /// http://zlib.net/
    /// </summary>
    public class ZlibHelper
    {
        /// <summary>
        /// 使用zlib压缩数据
        /// </summary>
        /// <param name="inBytes"></param>
        /// <param name="offset">偏移量</param>
        /// <param name="count">从偏移量开始要读取的字节数</param>
        /// <param name="outBytes"></param>
        /// <param name="dictionary">预设字典</param>
        public static void Compress(byte[] inBytes, int offset, int count, out byte[] outBytes, byte[] dictionary = null)
        {
            // The offset must point inside the array even when count is 0, so an empty array with
            // offset 0 throws instead of returning an empty result.
            ValidParams(inBytes, offset, count);
            if (count == 0)
            {
                outBytes = new byte[0];
                return;
            }
            var codec = new ZlibCodec();
            int ret = codec.InitializeDeflate(CompressionLevel.BestCompression);
            if (ret != ZlibConstants.Z_OK)
            {
                throw new ZlibException("Compress: initialize deflate error. " + codec.Message);
            }
            if (dictionary != null)
            {
                ret = codec.SetDictionary(dictionary);
                if (ret != ZlibConstants.Z_OK)
                {
                    throw new ZlibException("Compress: set dictionary error. " + codec.Message);
                }
            }
            using (var ms = new MemoryStream())
            {
                // The scratch buffer is only as large as the input array; output longer than that
                // is taken over several passes.
                var buffer = new byte[inBytes.Length];
                codec.InputBuffer = inBytes;
                codec.NextIn = offset;
                codec.AvailableBytesIn = count;
                codec.OutputBuffer = buffer;
                do
                {
                    codec.NextOut = 0;
                    codec.AvailableBytesOut = buffer.Length;
                    // All input is supplied at once, so each pass asks deflate to finish the
                    // stream.
                    ret = codec.Deflate(FlushType.Finish);

                    if (ret != ZlibConstants.Z_OK && ret != ZlibConstants.Z_STREAM_END)
                    {
                        throw new ZlibException("Compress: deflate error. " + codec.Message);
                    }

                    var readbytes = buffer.Length - codec.AvailableBytesOut;
                    if (readbytes > 0)
                    {
                        ms.Write(buffer, 0, readbytes);
                    }
                } while (codec.AvailableBytesIn > 0 || codec.AvailableBytesOut == 0);
                codec.EndDeflate();
                ms.Seek(0, SeekOrigin.Begin);
                // TotalBytesOut equals the total written to the MemoryStream, so the output array
                // receives exactly the compressed bytes.
                outBytes = new byte[codec.TotalBytesOut];
                ms.Read(outBytes, 0, outBytes.Length);
            }
        }

        /// <summary>
        /// 使用zlib解压数据
        /// </summary>
        /// <param name="inBytes"></param>
        /// <param name="offset">偏移量</param>
        /// <param name="count">从偏移量开始要读取的字节数</param>
        /// <param name="outBytes"></param>
        /// <param name="dictionary">预设字典</param>
        public static void Decompress(byte[] inBytes, int offset, int count, ref byte[] outBytes, byte[] dictionary = null)
        {
            ValidParams(inBytes, offset, count);
            if (count == 0)
            {
                outBytes = new byte[0];
                return;
            }
            var codec = new ZlibCodec();
            int ret = codec.InitializeInflate();
            if (ret != ZlibConstants.Z_OK)
            {
                throw new ZlibException("Decompress: initialize inflate error. " + codec.Message);
            }
            using (var ms = new MemoryStream())
            {
                // Decompressed data is usually larger than its input, so this buffer is often
                // filled many times; a 100-byte array expanding to 1000 bytes needs at least ten
                // passes.
                var buffer = new byte[inBytes.Length];
                codec.InputBuffer = inBytes;
                codec.NextIn = offset;
                codec.AvailableBytesIn = count;
                codec.OutputBuffer = buffer;
                do
                {
                    codec.NextOut = 0;
                    codec.AvailableBytesOut = buffer.Length;
                    ret = codec.Inflate(FlushType.Finish);

                    // Inflate reports Z_NEED_DICT when the stream was compressed with a preset
                    // dictionary; once it is set, the next pass continues inflating.
                    if (ret == ZlibConstants.Z_NEED_DICT && dictionary != null)
                    {
                        ret = codec.SetDictionary(dictionary);
                        if (ret != ZlibConstants.Z_OK)
                        {
                            throw new ZlibException("Decompress: set dictionary error. " + codec.Message);
                        }
                    }
                    // Z_NEED_DICT is let through here because the dictionary has just been set for
                    // the following pass.
                    if (ret != ZlibConstants.Z_NEED_DICT && ret != ZlibConstants.Z_OK && ret != ZlibConstants.Z_STREAM_END)
                    {
                        throw new ZlibException("Decompress: inflate error. " + codec.Message);
                    }

                    var readbytes = buffer.Length - codec.AvailableBytesOut;
                    if (readbytes > 0)
                    {
                        ms.Write(buffer, 0, readbytes);
                    }
                } while (codec.AvailableBytesIn > 0 || codec.AvailableBytesOut == 0);
                codec.EndInflate();
                ms.Seek(0, SeekOrigin.Begin);
                outBytes = new byte[codec.TotalBytesOut];
                ms.Read(outBytes, 0, outBytes.Length);
            }
        }

        /// <summary>
        /// Requires a non-null array, an offset inside it and a non-negative count whose slice ends
        /// within the array; for a 10-byte array, offset 8 with count 3 fails on count.
        /// </summary>
        private static void ValidParams(byte[] inBytes, int offset, int count)
        {
            if (inBytes == null)
                throw new ArgumentNullException("inBytes");
            if (offset < 0 || offset >= inBytes.Length)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset + count > inBytes.Length)
                throw new ArgumentOutOfRangeException("count");
        }
    }
}
