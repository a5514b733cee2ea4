using System;
using System.Runtime.InteropServices;
using static StoryPlayer.Core.External;

namespace StoryPlayer.Core
{
    /// <summary>
    /// MP3 feed decoder on libmpg123 (External.cs). Decode(data, null) feeds input; Decode(null, pcm) fills pcm with
    /// 16-bit PCM and gives the count of bytes; NeedMore turns true when the input fed so far is used up.
    /// Decoding errors throw Mp3DecoderException.
    /// </summary>
    public class Mp3Decoder : IDisposable
    {
        private const int MPG123_ENC_SIGNED_16 = 0xD0;
        private IntPtr _handle;

        public struct Format
        {
            public int Rate;
            public Android.Media.ChannelOut ChannelOut;
            public Android.Media.Encoding AndroidEncoding;
            public int Channels;
        }

        static Mp3Decoder()
        {
            Check(mpg123_init());
        }

        public Mp3Decoder()
        {
            _handle = mpg123_new(null, out var error);
            Check(_handle == IntPtr.Zero ? error : mpg123_open_feed(_handle));
        }

        public bool NeedMore { get; private set; } = true;

        /// <summary>
        /// Feeds the first bytes of the stream and reads the output format from them; null when they hold no whole frame.
        /// </summary>
        public Format? DectectFormat(byte[] data)
        {
            if (Run(data, null, out _) != mpg123_errors.MPG123_NEW_FORMAT)
                return null;
            Check(mpg123_getformat(_handle, out var rate, out var channels, out var encoding));
            if (encoding != MPG123_ENC_SIGNED_16)
                throw new Mp3DecoderException("output encoding is not 16-bit: " + encoding);
            return new Format
            {
                Rate = (int)rate.Value,
                Channels = channels,
                ChannelOut = channels == (int)mpg123_channelcount.MPG123_STEREO ? Android.Media.ChannelOut.Stereo : Android.Media.ChannelOut.Mono,
                AndroidEncoding = Android.Media.Encoding.Pcm16bit
            };
        }

        public long Decode(byte[] input, byte[] output)
        {
            Run(input, output, out var done);
            return (long)done;
        }

        private mpg123_errors Run(byte[] input, byte[] output, out nuint done)
        {
            var ret = mpg123_decode(_handle, input, (nuint)(input?.Length ?? 0), output, (nuint)(output?.Length ?? 0), out done);
            NeedMore = ret == mpg123_errors.MPG123_NEED_MORE;
            return Check(ret);
        }

        private static mpg123_errors Check(mpg123_errors ret)
        {
            if (ret == mpg123_errors.MPG123_ERR || ret > mpg123_errors.MPG123_OK)
                throw new Mp3DecoderException(Marshal.PtrToStringAnsi(mpg123_plain_strerror(ret)));
            return ret;
        }

        public void Dispose()
        {
            var handle = _handle;
            _handle = IntPtr.Zero;
            if (handle != IntPtr.Zero)
                mpg123_delete(handle);
        }
    }
}
