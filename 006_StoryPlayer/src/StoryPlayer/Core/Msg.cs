/*
 * Builds one wire message: a 6-byte header (version, type, big-endian sequence number, big-endian
 * body length) followed by the body the IMsgBody writes.
 */
using System.IO;

namespace StoryPlayer.Core
{
    public struct Msg
    {
        public byte Version;
        public byte Type;
        public ushort Seq;
        public ushort BodyLen;
        public IMsgBody MsgBody;

        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                using (var bw = new BinaryWriter(stream))
                {
                    bw.Write(Version); // offset 0x0
                    bw.Write(Type); // offset 0x1
                    bw.Write(Seq.ToByteArray()); // offset 0x2
                    bw.Write((ushort) 0); // offset 0x4 length will be modified later
                    // offset 0x6
                    MsgBody.ToStream(bw);
                }
                var bytes = stream.ToArray();
                // Overwrites the placeholder with the real body length, big-endian. For example, a
                // 2-byte body gives 8 bytes in total and writes 00 02 at offset 4. The BodyLen
                // field is not used.
                System.Buffer.BlockCopy((((ushort) (bytes.Length - 6))).ToByteArray(), 0, bytes, 0x4,sizeof (short));
                return bytes;
            }
        }
    }
}
