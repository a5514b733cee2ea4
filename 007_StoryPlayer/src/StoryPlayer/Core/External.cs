/*
 * Names three enum values: Insert, Update and Delete.
 */
using System;
using System.Runtime.InteropServices;

namespace StoryPlayer.Core
{
    /// <summary>
    /// Members after the first take implicit values counting up from 0, so a member's position is
    /// the integer sent to native code. Inserting or reordering members would shift every later
    /// value.
    /// </summary>
    public enum mpg123_parms
    {
        MPG123_VERBOSE = 0,
        MPG123_FLAGS,
        MPG123_ADD_FLAGS,
        MPG123_FORCE_RATE,
        MPG123_DOWN_SAMPLE,
        MPG123_RVA,
        MPG123_DOWNSPEED,
        MPG123_UPSPEED,
        MPG123_START_FRAME,
        MPG123_DECODE_FRAMES,
        MPG123_ICY_INTERVAL,
        MPG123_OUTSCALE,
        MPG123_TIMEOUT,
        MPG123_REMOVE_FLAGS,
        MPG123_RESYNC_LIMIT,
        MPG123_INDEX_SIZE,
        MPG123_PREFRAMES,
        MPG123_FEEDPOOL,
        MPG123_FEEDBUFFER
    }

    public enum mpg123_param_rva
    {
        MPG123_RVA_OFF = 0,
        MPG123_RVA_MIX = 1,
        MPG123_RVA_ALBUM = 2,
        /// <summary>
        /// MPG123_RVA_MAX is an alias equal to MPG123_RVA_ALBUM (2), not a separate mode.
        /// </summary>
        MPG123_RVA_MAX = MPG123_RVA_ALBUM
    }

    /// <summary>
    /// Values are implicit and run 0 to 13 in declaration order, so this list must keep the
    /// library's order.
    /// </summary>
    public enum mpg123_feature_set
    {
        MPG123_FEATURE_ABI_UTF8OPEN = 0,
        MPG123_FEATURE_OUTPUT_8BIT,
        MPG123_FEATURE_OUTPUT_16BIT,
        MPG123_FEATURE_OUTPUT_32BIT,
        MPG123_FEATURE_INDEX,
        MPG123_FEATURE_PARSE_ID3V2,
        MPG123_FEATURE_DECODE_LAYER1,
        MPG123_FEATURE_DECODE_LAYER2,
        MPG123_FEATURE_DECODE_LAYER3,
        MPG123_FEATURE_DECODE_ACCURATE,
        MPG123_FEATURE_DECODE_DOWNSAMPLE,
        MPG123_FEATURE_DECODE_NTOM,
        MPG123_FEATURE_PARSE_ICY,
        MPG123_FEATURE_TIMEOUT_READ
    }

    public enum mpg123_state
    {
        /// <summary>
        /// Numbering starts at 1, not 0.
        /// </summary>
        MPG123_ACCURATE = 1,
        MPG123_BUFFERFILL = 2,
        MPG123_FRANKENSTEIN = 3,
        MPG123_FRESH_DECODER = 4
    }

    public enum mpg123_channelcount
    {
        MPG123_MONO = 1,
        MPG123_STEREO = 2
    }

    public enum mpg123_channels
    {
        MPG123_LEFT = 0x1,
        MPG123_RIGHT = 0x2,
        /// <summary>
        /// MPG123_LR is the two single-channel bits combined: 0x1 | 0x2 = 0x3.
        /// </summary>
        MPG123_LR = 0x3
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, which must match the native struct
    /// for marshalling to fill them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_frameinfo
    {
        public mpg123_version version;
        public int layer;
        public long rate;
        public mpg123_mode mode;
        public int mode_ext;
        public int framesize;
        public mpg123_flags flags;
        public int emphasis;
        public int bitrate;
        public int abr_rate;
        public mpg123_vbr vbr;
    }

    /// <summary>
    /// Marked [Flags], so bits combine; for example CRC plus ORIGINAL is 0x1 | 0x8 = 0x9.
    /// </summary>
    [Flags]
    public enum mpg123_flags
    {
        MPG123_CRC = 0x1,
        MPG123_COPYRIGHT = 0x2,
        MPG123_PRIVATE = 0x4,
        MPG123_ORIGINAL = 0x8
    }

    public enum mpg123_version
    {
        MPG123_1_0 = 0,
        MPG123_2_0 = 1,
        MPG123_2_5 = 2
    }

    public enum mpg123_mode
    {
        MPG123_M_STEREO = 0,
        MPG123_M_JOINT = 1,
        MPG123_M_DUAL = 2,
        MPG123_M_MONO = 3
    }

    public enum mpg123_vbr
    {
        MPG123_CBR = 0,
        MPG123_VBR = 1,
        MPG123_ABR = 2
    }

    public enum mpg123_id3_enc
    {
        mpg123_id3_latin1 = 0,
        mpg123_id3_utf16bom = 1,
        mpg123_id3_utf16be = 2,
        mpg123_id3_utf8 = 3,
        /// <summary>
        /// mpg123_id3_enc_max shares the value 3 with mpg123_id3_utf8 and marks the highest
        /// encoding.
        /// </summary>
        mpg123_id3_enc_max = 3
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_id3v1
    {
        /// <summary>
        /// ByValArray with SizeConst embeds each array inline as a fixed block of that many
        /// elements, matching fixed-size char arrays in the native record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public char[] tag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public char[] title;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public char[] artist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public char[] album;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] year;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public char[] comment;
        public char genre;
    }
  
    /* id3v2 picture data container. */
    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_picture
    {
        public char type;
        public mpg123_string description;
        public mpg123_string mime_type;
        public UInt32 size;
        /// <summary>
        /// data is a native address, not managed bytes, so reading the picture means copying from
        /// that address.
        /// </summary>
        public UIntPtr data;
    }
    /* Access to ID3v2 data, the pointers are to actual, live data of the handle where they are retrieved!
       For ID3v2 data that you want to keep, use mpg123_id3_copy to create a deep copy. */
    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_id3v2
    {
        public char version;
        public IntPtr title;
        public IntPtr artist;
        public IntPtr album;
        public IntPtr year;
        public IntPtr genre;
        public IntPtr comment;
        public IntPtr comment_list;
        public UInt32 comments;
        public IntPtr text;
        public UInt32 texts;
        public IntPtr extra;
        public UInt32 extras;
        public IntPtr picture;
        public UInt32 pictures;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_text
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public char[] lang;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] id;
        public mpg123_string description;
        public mpg123_string text;
    }

    /// <summary>
    /// p is a native pointer; size and fill are stored next to it, and the text is reached only
    /// through p.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mpg123_string
    {
        public IntPtr p;
        public UInt32 size;
        public UInt32 fill;
    }

    /// <summary>
    /// Return codes of the libmpg123 calls: errors are MPG123_ERR and the values above MPG123_OK.
    /// </summary>
    public enum mpg123_errors
    {
        MPG123_DONE = -12,
        MPG123_NEW_FORMAT = -11,
        MPG123_NEED_MORE = -10,
        MPG123_ERR = -1,
        MPG123_OK = 0
    }

    /// <summary>
    /// The calls of libmpg123's feed API (Debian package libmpg123-0) that Mp3Decoder makes.
    /// </summary>
    internal static class External
    {
        /// <summary>
        /// Every import binds to this shared object name, which the runtime resolves on the first
        /// call to each function.
        /// </summary>
        private const string Lib = "libmpg123.so.0";

        [DllImport(Lib)] public static extern mpg123_errors mpg123_init();
        /// <summary>
        /// The handle returned here is what every other call takes; error receives the status
        /// through an out parameter.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr mpg123_new(string decoder, out mpg123_errors error);
        [DllImport(Lib)] public static extern void mpg123_delete(IntPtr mh);
        /// <summary>
        /// Feed mode means input is pushed in through mpg123_decode instead of being read by the
        /// library itself.
        /// </summary>
        [DllImport(Lib)] public static extern mpg123_errors mpg123_open_feed(IntPtr mh);
        /// <summary>
        /// nuint maps to C size_t; done receives the number of bytes written to outmemory.
        /// </summary>
        [DllImport(Lib)] public static extern mpg123_errors mpg123_decode(IntPtr mh, byte[] inmemory, nuint inmemsize, byte[] outmemory, nuint outmemsize, out nuint done);
        /// <summary>
        /// CLong matches the C long type, whose width differs between platforms, so rate keeps the
        /// native size.
        /// </summary>
        [DllImport(Lib)] public static extern mpg123_errors mpg123_getformat(IntPtr mh, out CLong rate, out int channels, out int encoding);
        /// <summary>
        /// Returns a native string pointer rather than a managed string, so the caller converts it.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr mpg123_plain_strerror(mpg123_errors errcode);
    }
}
