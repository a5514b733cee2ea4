/*
 * Builds and parses the framed messages of the key protocol, and scrambles key bytes with a
 * session key. Pack stamps a body with the protocol version, its type and a fresh sequence number
 * from a counter shared by all instances. On receipt, ParseHeader reads the fixed 6-byte header,
 * and ParseBody then picks the body parser from the header's type byte. SessionSimpleEncrypt XORs
 * the data with an MD5-derived keystream seeded by the sequence number and session key, so the
 * same call also decrypts.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

namespace StoryPlayer.Core
{
    public class KeyMsg
    {
        private const byte MsgVersion = 1;
        /// <summary>
        /// Static, so sequence numbers are shared across every KeyMsg instance and client; it is
        /// only changed through Interlocked.Increment.
        /// </summary>
        private static int _id;
        public const int HeaderSize = 6;

        /// <summary>
        /// Reads the counter's current value, truncated to 16 bits, without advancing it.
        /// </summary>
        public ushort MsgId => (ushort) _id;

        // 手动写序列化，反序列化，保持跟流媒体的对齐

        public Msg Pack(IMsgBody body)
        {
            // Seq keeps only the low 16 bits of the counter, so it wraps: a counter value of 65537
            // gives Seq 1.
            return new Msg
            {
                Version = MsgVersion,
                Type = (byte) body.Type,
                Seq = (ushort) GetNewId(),
                MsgBody = body
            };
        }

        public static Msg ParseHeader(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            // The header read below is version (1 byte), type (1), Seq (2) and BodyLen (2), which
            // is why at least 6 bytes are required.
            if (buffer.Length < HeaderSize)
                throw new ArgumentException($"data must >= {HeaderSize} bytes");
            using (var r = new BinaryReader(new MemoryStream(buffer)))
            {
                var msg = new Msg
                {
                    Version = r.ReadByte(),
                    Type = r.ReadByte(),
                    Seq = EndianHelper.ToIntegeral<ushort>(EndianHelper.ReadFixedBytes(r, 2)),
                    BodyLen = EndianHelper.ToIntegeral<ushort>(EndianHelper.ReadFixedBytes(r, 2))
                };

                // A version mismatch throws DeserializeKeyMsgException, which the client's frame
                // reader turns into a connection error.
                if (msg.Version != MsgVersion)
                    throw new DeserializeKeyMsgException(
                        $"msg version unmatched: version:{msg.Version}, type:{msg.Type}, seq:{msg.Seq}, BodyLen:{msg.BodyLen}");

                return msg;
            }
        }

        public static Msg ParseBody(Msg msg, byte[] buffer)
        {
            using (var r = new BinaryReader(new MemoryStream(buffer)))
            {
                // Only Ack, Nack, SessionInfo and KeyInfo bodies can be parsed; any other type,
                // including request types, throws.
                msg.MsgBody = (KeyMsgType) msg.Type switch
                {
                    KeyMsgType.Ack => AckMsg.Parse(r),
                    KeyMsgType.Nack => NAckMsg.Parse(r),
                    KeyMsgType.SessionInfo => SessionInfo.Parse(r),
                    KeyMsgType.KeyInfo => (IMsgBody) KeyInfo.Parse(r),
                    _ => throw new DeserializeKeyMsgException("unknown response type: " + msg.Type)
                };

                return msg;
            }
        }

        private static uint GetNewId()
        {
            return (uint) Interlocked.Increment(ref _id);
        }

        #region Message Encrypt/Decrypt

        public static byte[] SessionSimpleDecrypt(ushort seqNum, byte[] sessKey, byte[] bs)
        {
            return SessionSimpleEncrypt(seqNum, sessKey, bs);
        }

        public static byte[] SessionSimpleEncrypt(ushort seqNum, byte[] sessKey, byte[] bs)
        {
            // Pad layout: bytes 0-1 hold seqNum, bytes 2-5 a block counter and bytes 6 onward the
            // session key; only the counter changes between MD5 rounds.
            var padArray = new byte[6 + sessKey.Length];
            var outArray = new byte[bs.Length];

            //Construct the first 32 bits para using session message seq & session key
            Buffer.BlockCopy(EndianHelper.ToByteArray(seqNum), 0, padArray, 0, 2);
            Buffer.BlockCopy(sessKey, 0, padArray, 6, sessKey.Length);

            using var md5 = MD5.Create();

            //Iterate to get enough bits from result
            var i = 1;
            var downCnt = 0;

            // Each MD5 round yields 16 keystream bytes, so a 20-byte input takes bytes 0-15 from
            // round i=1 and bytes 16-19 from round i=2, then returns.
            while (true)
            {
                // Construct the second 32 bits para.
                Buffer.BlockCopy(EndianHelper.ToByteArray(i), 0, padArray, 2, 4);

                var md5Ret = md5.ComputeHash(padArray);

                foreach (var decBit in md5Ret)
                {
                    //Down cast. May lose the data
                    outArray[downCnt] = (byte) (bs[downCnt] ^ decBit);
                    downCnt++;
                    if (downCnt == outArray.Length)
                        return outArray;
                }

                i++;
            }
        }

        #endregion
    }
}
