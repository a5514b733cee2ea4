using System.Security.Cryptography;
using StoryPlayer.Core;
using Xunit;

namespace BraroNo.Tests
{
    public class KeyMsgTests
    {
        [Fact]
        public void GetKeyFrameAndKeyInfoReply()
        {
            var msg = new KeyMsg().Pack(new GetKeyMsg(StoryDecrypt.SourceType.BaseChannel, 9, new byte[] { 0xab, 0xcd }, 0x01020304));
            var body = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 9, 1, 2, 3, 4, 0xab, 0xcd };
            Assert.Equal(new byte[] { 1, 4, (byte)(msg.Seq >> 8), (byte)msg.Seq, 0, 15 }.Concat(body), msg.Serialize());

            var key = new byte[] { 10, 20, 30 };
            var reply = new byte[] { 1, 101, 1, 2, 0, 22, 0, 0, 0, 100, 0, 0, 0, 200, 0, 0, 0, 3, 0, 0, 0x0f, 0xa0, 0, 0, 3 }.Concat(key).ToArray();
            var header = KeyMsg.ParseHeader(reply.Take(KeyMsg.HeaderSize).ToArray());
            Assert.Equal(22, header.BodyLen);
            var parsed = KeyMsg.ParseBody(header, reply.Skip(KeyMsg.HeaderSize).ToArray());
            var ki = (KeyInfo)parsed.MsgBody;
            var sessionKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            ki.DecryptKey(parsed.Seq, sessionKey);

            StoryDecrypt.IKeyInfo info = ki;
            Assert.Equal((100u, 200u, 4000u), (info.DataOffset, info.DataLength, info.NextKeyInfoAvailable));
            var pad = MD5.HashData(new byte[] { 1, 2, 0, 0, 0, 1 }.Concat(sessionKey).ToArray());
            Assert.Equal(key.Select((b, i) => (byte)(b ^ pad[i])), info.Key);
        }
    }
}
