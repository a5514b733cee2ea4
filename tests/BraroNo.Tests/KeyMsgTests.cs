/*
 * Checks the key-message protocol: the bytes KeyMsg produces for a GetKeyMsg, how a KeyInfo reply
 * is parsed, and how its key is unmasked with an MD5 pad. The second test records stderr until the
 * client logs a refused connect, then starts listening and answers the client's first request. It
 * waits for the client's timeout to reach its reconnect value, then hands the connection to
 * KeyServer. SetCurrentBaby(7) must then complete within ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Backend;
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
            // Header: bytes 1 and 4, the sequence number big-endian, then the body length 15
            // big-endian. The body is eight zero bytes, 9, the bytes of 0x01020304 high first, and
            // the two ident bytes.
            Assert.Equal(new byte[] { 1, 4, (byte)(msg.Seq >> 8), (byte)msg.Seq, 0, 15 }.Concat(body), msg.Serialize());

            var key = new byte[] { 10, 20, 30 };
            // Reply header: 1, 101, sequence bytes 1 and 2, body length 22. The body holds
            // big-endian 100, 200, 3 and 0x0fa0 = 4000, then three bytes and the three masked key
            // bytes (4 + 4 + 4 + 4 + 3 + 3 = 22).
            var reply = new byte[] { 1, 101, 1, 2, 0, 22, 0, 0, 0, 100, 0, 0, 0, 200, 0, 0, 0, 3, 0, 0, 0x0f, 0xa0, 0, 0, 3 }.Concat(key).ToArray();
            var header = KeyMsg.ParseHeader(reply.Take(KeyMsg.HeaderSize).ToArray());
            Assert.Equal(22, header.BodyLen);
            var parsed = KeyMsg.ParseBody(header, reply.Skip(KeyMsg.HeaderSize).ToArray());
            var ki = (KeyInfo)parsed.MsgBody;
            var sessionKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The pad below hashes the reply's sequence bytes 1 and 2, four more bytes and the
            // session key. Each key byte is XORed with the pad byte at its index, so key byte 0
            // becomes 10 ^ pad[0].
            ki.DecryptKey(parsed.Seq, sessionKey);

            StoryDecrypt.IKeyInfo info = ki;
            Assert.Equal((100u, 200u, 4000u), (info.DataOffset, info.DataLength, info.NextKeyInfoAvailable));
            var pad = MD5.HashData(new byte[] { 1, 2, 0, 0, 0, 1 }.Concat(sessionKey).ToArray());
            Assert.Equal(key.Select((b, i) => (byte)(b ^ pad[i])), info.Key);
        }

        // Tells when a connect was refused, from the line the Insights stand-in writes for it.
        class Refusals : StringWriter
        {
            /// <summary>
            /// Completed on the first line containing "tcp connect fail". TrySetResult keeps later
            /// refusals from throwing.
            /// </summary>
            public readonly TaskCompletionSource Seen = new TaskCompletionSource();
            /// <summary>
            /// Every WriteLine(string) is swallowed here, so the real stderr sees nothing while
            /// this writer is installed.
            /// </summary>
            public override void WriteLine(string value) { if (value.Contains("tcp connect fail")) Seen.TrySetResult(); }
        }

        [Fact]
        public async Task ARefusedRestoreAfterReconnectingLeavesItToTheNextRequest()
        {
            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Bound to a free loopback port but not listening, so every connect is refused until
            // Listen below.
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var (refusals, stderr) = (new Refusals(), Console.Error);
            Console.SetError(refusals);
            var client = new KeyMsgClient();
            client.SetSessionId(new byte[] { 1, 2, 3 });
            // Nothing listens yet, so the client is refused and reconnects until it gets through.
            client.Init("127.0.0.1", ((IPEndPoint)server.LocalEndPoint).Port, true);
            await refusals.Seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Restored before Listen, so the redirect covers only the refused attempts.
            Console.SetError(stderr);
            server.Listen();
            using var peer = new TcpClient { Client = await server.AcceptAsync() };
            var head = new byte[6];
            await peer.GetStream().ReadExactlyAsync(head);
            // Header bytes 4 and 5 hold the body length, high byte first, as in the request layout
            // above. The body is read and discarded.
            await peer.GetStream().ReadExactlyAsync(new byte[(head[4] << 8) | head[5]]);

            // The client's first request on the new connection carries 3 in its second header
            // byte.
            Assert.Equal(3, head[1]);
            // The reply answers with 201, echoes the request's sequence bytes, and carries a
            // two-byte body of 0 and 100.
            await peer.GetStream().WriteAsync(new byte[] { 1, 201, head[2], head[3], 0, 2, 0, 100 });
            await RunningApp.Until(() => client.TimeoutOfS == KeyMsgClient.ReconnectTimeoutOfS, 10);
            // Not awaited: KeyServer keeps answering on this connection while the client's next
            // request runs.
            _ = KeyServer.Serve(peer);
            await client.SetCurrentBaby(7).WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
