/*
 * Message bodies that follow the 6-byte header. Each reports its KeyMsgType and writes its fields
 * with ToStream, using big-endian integers and byte arrays with a one-byte length prefix; Ack and
 * NAck also parse their bodies from a reader.
 */
using System.IO;

namespace StoryPlayer.Core
{
    public struct AckMsg : IMsgBody
    {
        public KeyMsgType Type
        {
            get { return KeyMsgType.Ack; }
        }

        public void ToStream(BinaryWriter w)
        {
        }

        /// <summary>
        /// The body is empty, so nothing is read.
        /// </summary>
        public static AckMsg Parse(BinaryReader r)
        {
            return new AckMsg();
        }
    }

    public struct NAckMsg : IMsgBody
    {
        public ushort ErrorCode;

        public KeyMsgType Type
        {
            get { return KeyMsgType.Nack; }
        }

        public void ToStream(BinaryWriter w)
        {
            w.Write(ErrorCode.ToByteArray());
        }

        public static NAckMsg Parse(BinaryReader r)
        {
            // Reads exactly two big-endian bytes and throws EndOfStreamException if fewer remain.
            return new NAckMsg {ErrorCode = (ushort) r.ReadFixedBytes(2).ToIntegeral<ushort>()};
        }
    }

    public struct LoginMsg : IMsgBody
    {
        public byte[] SessionKey;
        public byte[] Name;
        public byte[] Passwd;
        public ulong BabyId;

        public LoginMsg(byte[] sessionKey, byte[] userName, byte[] pwd, int babyId)
        {
            SessionKey = sessionKey;
            Name = userName;
            Passwd = pwd;
            // A negative int sign-extends, so -1 becomes 0xFFFFFFFFFFFFFFFF.
            BabyId = (ulong) babyId;
        }

        public KeyMsgType Type
        {
            get { return KeyMsgType.Login; }
        }

        /// <summary>
        /// Three length-prefixed arrays, then 8 bytes of BabyId. For example, a 16-byte key, 2-byte
        /// name and 3-byte password give 17+3+4+8 = 32 body bytes.
        /// </summary>
        public void ToStream(BinaryWriter w)
        {
            w.WriteArrayWithLength(SessionKey);
            w.WriteArrayWithLength(Name);
            w.WriteArrayWithLength(Passwd);
            w.Write(BabyId.ToByteArray());
        }
    }

    public struct RestoreSession : IMsgBody
    {
        public byte[] SessionKey;
        public byte[] SessionId;

        public RestoreSession(byte[] key, byte[] id)
        {
            SessionKey = key;
            SessionId = id;
        }

        public KeyMsgType Type
        {
            get { return KeyMsgType.RestoreSession; }
        }

        /// <summary>
        /// Two length-prefixed arrays, key first, then id; each must be 255 bytes or fewer.
        /// </summary>
        public void ToStream(BinaryWriter w)
        {
            w.WriteArrayWithLength(SessionKey);
            w.WriteArrayWithLength(SessionId);
        }
    }
}
