using System;
using System.IO;
using System.Linq;

namespace StoryPlayer.Core
{
    public interface IMsgBody
    {
        KeyMsgType Type { get;}
        void ToStream(BinaryWriter w);
    }

    public struct Msg
    {
        public byte Version;
        public byte Type;
        public UInt16 Seq;
        public UInt16 BodyLen;
        public IMsgBody MsgBody;

        /// <summary>
        /// Layout: version, type, seq, a two-byte body length, then the body. The length is patched
        /// after the body is written, so it counts only the body; a 10-byte message gives 10 − 6 =
        /// 4.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            {
                byte[] result;
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(Version);
                    w.Write(Type);
                    w.Write(EndianHelper.ToByteArray(Seq));
                    // Placeholder for the body length, overwritten at offset 4 below.
                    w.Write((UInt16)0);
                    MsgBody.ToStream(w);
                }

                // ToArray stays valid after the writer has closed the stream.
                result = ms.ToArray();
                Buffer.BlockCopy(EndianHelper.ToByteArray((UInt16)(result.Length-6)), 0, result, 4, 2);

                return result;
            }
        }
    }

    public struct AckMsg : IMsgBody
    {
        public KeyMsgType Type { get { return KeyMsgType.Ack; } }
        public void ToStream(BinaryWriter w) { }
        public static AckMsg Parse(BinaryReader r)
        {
            return new AckMsg();
        }
    }

    public struct NAckMsg : IMsgBody
    {
        public UInt16 ErrorCode;
        public KeyMsgType Type {get{return KeyMsgType.Nack;}}
        public void ToStream(BinaryWriter w)
        {
            w.Write(EndianHelper.ToByteArray(ErrorCode));
        }
        public static NAckMsg Parse(BinaryReader r)
        {
            return new NAckMsg
            {
                ErrorCode = (UInt16) EndianHelper.ToIntegeral<UInt16>(EndianHelper.ReadFixedBytes(r, 2)),
            };
        }
    }

    public struct LoginMsg : IMsgBody
    {
        public byte[] SessionKey;
        public byte[] Name;
        public byte[] Passwd;
        /// <summary>
        /// Built from an int, so a negative babyId sign-extends to a large ulong, e.g. −1 becomes
        /// 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public ulong BabyId;
        public LoginMsg(byte[] sessionKey, byte[] userName, byte[] pwd, int babyId)
        {
            SessionKey = sessionKey;
            Name = userName;
            Passwd = pwd;
            BabyId = (UInt64) babyId;
        }

        public KeyMsgType Type
        {
            get
            {
                return KeyMsgType.Login;
            }
        }
        public void ToStream(BinaryWriter w)
        {
            EndianHelper.WriteArrayWithLength(w, SessionKey);
            EndianHelper.WriteArrayWithLength(w, Name);
            EndianHelper.WriteArrayWithLength(w, Passwd);
            w.Write(EndianHelper.ToByteArray(BabyId));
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
        public KeyMsgType Type {get{return KeyMsgType.RestoreSession;}}
        public void ToStream(BinaryWriter w)
        {
            EndianHelper.WriteArrayWithLength(w, SessionKey);
            EndianHelper.WriteArrayWithLength(w, SessionId);
        }
    }

    public struct SetBabyMsg : IMsgBody
    {
        public ulong BabyId;

        public SetBabyMsg(ulong babyId)
        {
            BabyId = babyId;
        }

        public KeyMsgType Type { get { return KeyMsgType.SetBaby; } }
        public void ToStream(BinaryWriter w)
        {
            w.Write(EndianHelper.ToByteArray(BabyId));
        }
    }

    public struct GetKeyMsg : IMsgBody
    {
        public byte SrcType;
        public UInt64 ChannelId;
        public UInt32 Offset;
        public byte[] FileId;

        public GetKeyMsg(StoryDecrypt.SourceType srcType, UInt64 channelId, byte[] fileId, UInt32 offset)
        {
            SrcType = (byte)srcType;
            ChannelId = channelId;
            Offset = offset;
            FileId = fileId;
        }

        public KeyMsgType Type
        {
            get { return KeyMsgType.GetKey; }
        }

        public void ToStream(BinaryWriter w)
        {
            w.Write(SrcType);
            // The channel id is sent only when the source type is 0; the server must read the same
            // optional field.
            if (SrcType == 0)
            {
                w.Write(EndianHelper.ToByteArray(ChannelId));
            }
            w.Write(EndianHelper.ToByteArray(Offset));
            // Written raw with no length prefix, so the receiver has to know the file id size in
            // advance.
            w.Write(FileId);
        }
    }

    public struct SessionInfo : IMsgBody
    {
        public byte[] SessionId;
        public UInt64 BabyId;
        public SessionInfo(byte[] id, UInt64 babyId)
        {
            BabyId = babyId;
            SessionId = id;
        }
        public KeyMsgType Type { get { return KeyMsgType.SessionInfo; } }

        public void ToStream(BinaryWriter w)
        {
            EndianHelper.WriteArrayWithLength(w, SessionId);
            w.Write(EndianHelper.ToByteArray(BabyId));
        }

        public static SessionInfo Parse(BinaryReader r)
        {
            var info = new SessionInfo();
            // The session id is read with a one-byte length prefix, so it is at most 255 bytes;
            // ReadBytes returns fewer bytes if the stream ends early.
            var len = r.ReadByte();
            info.SessionId = r.ReadBytes(len);
            info.BabyId = (UInt64)EndianHelper.ToIntegeral<UInt64>(EndianHelper.ReadFixedBytes(r, 8));

            return info;
        }
    }
}
