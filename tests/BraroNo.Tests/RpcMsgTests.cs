/*
 * Checks MsgPackRpcMsg's framing in both directions. A packed request is read back one field at a
 * time. A hand-built byte stream holding a response, a zlib-compressed response and a notification
 * is fed in two pieces, and the messages must come out in order. Pack turns a writing lambda into
 * the bytes it produced.
 */
using System.Buffers;
using System.Text;
using MessagePack;
using StoryPlayer;
using StoryPlayer.Core;
using Xunit;

namespace BraroNo.Tests
{
    public class RpcMsgTests
    {
        /// <summary>
        /// A custom delegate is needed because MessagePackWriter is passed by ref, and
        /// Action&lt;T&gt; cannot take a ref parameter.
        /// </summary>
        delegate void Writing(ref MessagePackWriter w);

        static byte[] Pack(Writing write)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var w = new MessagePackWriter(buffer);
            write(ref w);
            // The writer buffers on its own, so without Flush the buffer's WrittenSpan would miss
            // the last bytes.
            w.Flush();
            return buffer.WrittenSpan.ToArray();
        }

        [Fact]
        public void RequestIsTypeIdMethodAndOneParamsArray()
        {
            var bytes = new MsgPackRpcMsg().PackRpcMsg(new RpcRequest(7, "get", 3, "a", new byte[] { 1, 2 }));

            var r = new MessagePackReader(bytes);
            // A request is a four-element array whose fourth element is a single array holding all
            // three params.
            Assert.Equal(4, r.ReadArrayHeader());
            Assert.Equal((0, 7u, "get"), (r.ReadInt32(), r.ReadUInt32(), r.ReadString()));
            Assert.Equal(3, r.ReadArrayHeader());
            Assert.Equal((3, "a"), (r.ReadInt32(), r.ReadString()));
            Assert.Equal(new byte[] { 1, 2 }, r.ReadBytes()?.ToArray());
            Assert.True(r.End);
        }

        [Fact]
        public void ResponseCompressedResponseAndNotificationSplitAcrossReads()
        {
            var dictionary = Encoding.ASCII.GetBytes("file_title file_url narrator story");
            var result = Pack((ref MessagePackWriter w) => { w.WriteMapHeader(1); w.Write("file_title"); w.Write("story"); });
            // The payload is deflated with a preset dictionary, so the reader below must be given
            // the same dictionary to inflate it.
            ZlibHelper.Compress(result, 0, result.Length, out var zipped, dictionary);
            var stream = Pack((ref MessagePackWriter w) =>
            {
                w.WriteArrayHeader(4); w.Write(1); w.Write(1); w.WriteNil(); w.WriteArrayHeader(2); w.WriteNil(); w.Write(42);
                w.WriteArrayHeader(4); w.Write(9); w.Write(2); w.WriteNil(); w.Write(zipped);
                w.WriteArrayHeader(3); w.Write(2); w.Write("pushtext"); w.Write("hi");
            });
            var msg = new MsgPackRpcMsg { ZlibDictionary = dictionary };
            // Every value in the first response fits in one byte, so it takes 7 bytes; 5 more
            // bytes end partway into the second message, before its compressed payload.
            var cut = 7 + 5; // inside the compressed response

            msg.AddMsgData(stream, 0, cut);
            Assert.True(msg.UnpackRpcMsg(out var first));
            // With only part of the second message buffered, unpacking must report false and keep
            // those bytes for the next AddMsgData.
            Assert.False(msg.UnpackRpcMsg(out _));
            msg.AddMsgData(stream, cut, stream.Length - cut);
            Assert.True(msg.UnpackRpcMsg(out var second));
            Assert.True(msg.UnpackRpcMsg(out var third));

            Assert.Equal(42, Convert.ToInt32(((object[])((RpcResponse)first).Result)[1]));
            var reply = (RpcResponse)second;
            Assert.Equal(2u, reply.Id);
            Assert.Equal("story", ((Dictionary<object, object>)reply.Result)["file_title"]);
            var notify = (RpcNotify)third;
            Assert.Equal("pushtext", notify.Method);
            // The notification's params were written as a bare string and come back wrapped in a
            // one-element array.
            Assert.Equal(new object[] { "hi" }, notify.Params);
        }
    }
}
