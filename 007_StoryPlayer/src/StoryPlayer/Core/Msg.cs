using System;
using System.IO;
using System.Security.Cryptography;
using StoryDecrypt;
using System.Threading;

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
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // version
                w.Write(Version);

                // type
                w.Write(Type);

                // seq
                w.Write(EndianHelper.ToByteArray(Seq));

                // bodyLen (temporary, 0)
                w.Write((UInt16)0);

                // real body
                MsgBody.ToStream(w);

                // msglen 
                var ret = ms.ToArray();
                var bodyLen = (UInt16)(ret.Length - 6);

                // update
                Buffer.BlockCopy(EndianHelper.ToByteArray(bodyLen), 0, ret, 4, 2);

                return ret;
            }
        }
    }

    public struct AckMsg : IMsgBody
    {
        public KeyMsgType Type { get { return KeyMsgType.Ack; } }

        public void ToStream(BinaryWriter w)
        {
        }
        public static AckMsg Parse(BinaryReader r)
        {
            return new AckMsg();
        }
    }

    public struct NAckMsg : IMsgBody
    {
        public KeyMsgType Type { get { return KeyMsgType.Nack; } }

        public UInt16 ErrorCode;

        public void ToStream(BinaryWriter w)
        {
            var bs = EndianHelper.ToByteArray(ErrorCode);
            w.Write(bs);
        }

        public static NAckMsg Parse(BinaryReader r)
        {
            var ret = new NAckMsg();
            ret.ErrorCode = (UInt16)EndianHelper.ToIntegeral<UInt16>(EndianHelper.ReadFixedBytes(r, 2));
            return ret;
        }
    }

    public struct LoginMsg : IMsgBody
    {
        public byte[] SessionKey;
        public byte[] Name;
        public byte[] Passwd;
        public UInt64 BabyId;

        public LoginMsg(byte[] sessionKey, byte[] userName, byte[] pwd, Int32 babyId)
        {
            SessionKey = sessionKey;
            Name = userName;
            Passwd = pwd;
            BabyId = (UInt64)babyId;
        }

        public KeyMsgType Type { get { return KeyMsgType.Login; } }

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
        public KeyMsgType Type { get { return KeyMsgType.RestoreSession; } }

        public void ToStream(BinaryWriter w)
        {
            EndianHelper.WriteArrayWithLength(w, SessionKey);
            EndianHelper.WriteArrayWithLength(w, SessionId);
        }
    }

    public struct SetBabyMsg : IMsgBody
    {
        public UInt64 BabyId;

        public SetBabyMsg(UInt64 babyId)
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
        public byte[]  FileId;

        public GetKeyMsg(SourceType srcType, UInt64 channelId, byte[] fileId, UInt32 offset)
        {
            SrcType = (byte)srcType;
            ChannelId = channelId;
            Offset = offset;
            FileId = fileId;
        }

        public KeyMsgType Type { get { return KeyMsgType.GetKey; } }

        public void ToStream(BinaryWriter w)
        {
            w.Write(SrcType);

            if (SrcType == 0)
            {
                w.Write(EndianHelper.ToByteArray(ChannelId));
            }

            w.Write(EndianHelper.ToByteArray(Offset));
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
            var ret = new SessionInfo();
            var sessionIdLen = r.ReadByte();
            ret.SessionId = r.ReadBytes(sessionIdLen);
            ret.BabyId = (UInt64)EndianHelper.ToIntegeral<UInt64>(EndianHelper.ReadFixedBytes(r, 8));
            return ret;
        }
    }

    public struct KeyInfo : IMsgBody, IKeyInfo
    {
        public UInt32 Offset;
        public UInt32 Len;
        public UInt32 TimeOffset;
        public UInt32 Intervals;
        public byte Method;
        public byte[] Key;
        private byte[] _decryptedKey;

        public KeyInfo(UInt32 offset, UInt32 slen, UInt32 timeOffset, UInt32 intervals, byte method, byte[] key)
        {
            Offset = offset;
            Len = slen;
            TimeOffset = timeOffset;
            Intervals = intervals;
            Method = method;
            Key = key;
            _decryptedKey = null;
        }

        public KeyMsgType Type { get { return KeyMsgType.KeyInfo; } }

        public void ToStream(BinaryWriter w)
        {
            w.Write(EndianHelper.ToByteArray(Offset));
            w.Write(EndianHelper.ToByteArray(Len));
            w.Write(EndianHelper.ToByteArray(TimeOffset));
            w.Write(EndianHelper.ToByteArray(Intervals));
            w.Write(Method);
            w.Write(EndianHelper.ToByteArray((UInt16)(Key.Length)));
            w.Write(Key);
        }

        public static KeyInfo Parse(BinaryReader r)
        {
            var ret = new KeyInfo();
            ret.Offset = (UInt32)EndianHelper.ToIntegeral<UInt32>(EndianHelper.ReadFixedBytes(r, 4));
            ret.Len = (UInt32)EndianHelper.ToIntegeral<UInt32>(EndianHelper.ReadFixedBytes(r, 4));
            ret.TimeOffset = (UInt32)EndianHelper.ToIntegeral<UInt32>(EndianHelper.ReadFixedBytes(r, 4));
            ret.Intervals = (UInt32)EndianHelper.ToIntegeral<UInt32>(EndianHelper.ReadFixedBytes(r, 4));
            ret.Method = r.ReadByte();
            var len = (UInt16)EndianHelper.ToIntegeral<UInt16>(EndianHelper.ReadFixedBytes(r, 2));
            ret.Key = EndianHelper.ReadFixedBytes(r, len);
            return ret;
        }


        public void DecryptKey(ushort seq, byte[] session)
        {
            _decryptedKey = KeyMsg.SessionSimpleDecrypt(seq, session, Key);
        }

        public UInt32 DataOffset
        {
            get { return Offset; }
        }

        public UInt32 DataLength
        {
            get { return Len; }
        }

        uint IKeyInfo.TimeOffset
        {
            get { return TimeOffset; }
        }

        public UInt32 NextKeyInfoAvailable
        {
            get { return Intervals; }
        }

        public byte EncryptMethod
        {
            get { return Method; }
        }

        byte[] IKeyInfo.Key
        {
            get { return _decryptedKey; }
        }

        public bool HasNext
        {
            get { return !(NextKeyInfoAvailable == UInt32.MaxValue); }
        }
    }

    public class KeyMsg
    {
        const byte MsgVersion = 0x01;
        public const int HeaderSize = 6;

        static int _id = 0;

        public UInt16 MsgId
        {
            get { return (UInt16)_id; }
        }

        public Msg Pack(IMsgBody body)
        {
            return new Msg
            {
                Version = MsgVersion,
                Type = (byte)body.Type,
                Seq = (UInt16)(GetNewId()),
                MsgBody = body,
            };
        }
        public Msg ParseHeader(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (buffer.Length < HeaderSize)
            {
                throw new ArgumentException("data must >= " + HeaderSize + " bytes");
            }

            using (var ms = new MemoryStream(buffer))
            using (var r = new BinaryReader(ms))
            {
                var ret = new Msg()
                {
                    Version = r.ReadByte(),
                    Type = r.ReadByte(),
                    Seq = (UInt16)EndianHelper.ToIntegeral<UInt16>(EndianHelper.ReadFixedBytes(r, 2)),
                    BodyLen = (UInt16)EndianHelper.ToIntegeral<UInt16>(EndianHelper.ReadFixedBytes(r, 2))
                };
                if (ret.Version != MsgVersion)
                {
                    throw new DeserializeKeyMsgException("msg version unmatched: version:" + ret.Version
                        + ", type:" + ret.Type + ", seq:" + ret.Seq + ", BodyLen:" + ret.BodyLen);
                }

                return ret;
            }
        }

        public Msg ParseBody(Msg msg, byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            using (var r = new BinaryReader(ms))
            {
                switch (msg.Type)
                {
                    case (byte)KeyMsgType.Ack:
                        msg.MsgBody = AckMsg.Parse(r);
                        break;
                    case (byte)KeyMsgType.Nack:
                        msg.MsgBody = NAckMsg.Parse(r);
                        break;
                    case (byte)KeyMsgType.SessionInfo:
                        msg.MsgBody = SessionInfo.Parse(r);
                        break;
                    case (byte)KeyMsgType.KeyInfo:
                        msg.MsgBody = KeyInfo.Parse(r);
                        break;
                    default:
                        throw new DeserializeKeyMsgException("unknown response type: " + msg.Type);
                }

                return msg;
            }
        }

        static UInt32 GetNewId()
        {
            return (UInt32)(Interlocked.Increment(ref _id));
        }

        /// <summary>
        /// Crypt/decrypt bytes with session key
        /// </summary>
        /// <param name="seqNum">Seq. num of current transaction</param>
        /// <param name="sessKey">Current session key</param>
        /// <param name="bs">data to crypt or decrypt</param>
        /// <returns>crypted data or decripted data (depends on param :bs)</returns>
        public static byte[] SessionSimpleDecrypt(UInt16 seqNum, byte[] sessKey, byte[] bs)
        {
            return SessionSimpleEncrypt(seqNum, sessKey, bs);
        }

        public static byte[] SessionSimpleEncrypt(UInt16 seqNum, byte[] sessKey, byte[] bs)
        {
            var key_data = new byte[sizeof(UInt16) + sizeof(UInt32) + sessKey.Length];
            var ret = new byte[bs.Length];

            Buffer.BlockCopy(EndianHelper.ToByteArray(seqNum), 0, key_data, 0, 2);
            Buffer.BlockCopy(sessKey, 0, key_data, 6, sessKey.Length);
            using (var md5 = MD5.Create())
            {
                var z = 1;
                var idx = 0;
                while (true)
                {
                    Buffer.BlockCopy(EndianHelper.ToByteArray(z), 0, key_data, 2, 4);
                    foreach (var key8byte in md5.ComputeHash(key_data))
                    {
                        ret[idx] = (byte)(bs[idx] ^ key8byte);
                        idx++;
                        if (idx == ret.Length)
                        {
                            return ret;
                        }
                    }
                    ++z;
                }
            }
        }

    }
}
