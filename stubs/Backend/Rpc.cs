// Stand-in for the app's backend: the msgpack-RPC server's transport (shared/notes/code-rpc.md section 1).
// Requests [0, id, method, [params]]; replies [1, id, error, [code|nil, value]], or [9, id, error, zlib(msgpack(result))]
// compressed with the preset dictionary once the connection has asked for it with `ec`; pushes [2, method, p1, p2...].
using System.Buffers;
using System.Collections;
using System.Net.Sockets;
using System.Text;
using Ionic.Zlib;
using MessagePack;

namespace Backend
{
    public class Conn
    {
        public NetworkStream Stream;
        public User User;
        public bool Dict;
        public string Src;

        public void Send(object msg)
        {
            var bytes = Rpc.Pack(msg);
            lock (this) Stream.Write(bytes);
        }
    }

    public partial class Rpc
    {
        static readonly UTF8Encoding Strict = new(false, true);
        readonly State s;
        readonly List<Conn> conns = new();
        public event Action<string, object[]> Called;

        public Rpc(State state) { s = state; }

        public async Task Serve(TcpClient client)
        {
            var c = new Conn { Stream = client.GetStream() };
            lock (conns) conns.Add(c);
            try
            {
                var reader = new MessagePackStreamReader(c.Stream);
                while (await reader.ReadAsync(default) is ReadOnlySequence<byte> bytes)
                {
                    var r = new MessagePackReader(bytes);
                    if (Read(ref r) is object[] { Length: >= 4 } m && Convert.ToInt32(m[0]) == 0)
                        Handle(c, m[1], (string)m[2], m[3] as object[] ?? []);
                }
            }
            finally { lock (conns) conns.Remove(c); }
        }

        void Handle(Conn c, object id, string method, object[] p)
        {
            var compress = c.Dict;
            object error = null, result;
            try
            {
                Called?.Invoke(method, p);
                lock (s) result = new[] { null, Call(c, method, p) };
            }
            catch (AppError e) { result = new object[] { e.Code, null }; }
            catch (MissingMethodException) { (error, result) = (new object[] { "MethodNotFound", method }, null); }
            catch (Exception e) { (error, result) = (new object[] { "ParamError", method + ": " + e.Message }, null); }
            var packed = Pack(result);
            if (compress && error == null && packed.Length > 128)
                c.Send(new[] { 9, id, null, Deflate(packed, s.Dict) });
            else
                c.Send(new[] { 1, id, error, result });
        }

        public void Notify(string method, object[] args)
        {
            Conn[] all;
            lock (conns) all = conns.ToArray();
            foreach (var c in all)
                try { c.Send(new object[] { 2, method }.Concat(args).ToArray()); } catch (IOException) { }
        }

        /// <summary>zlib (RFC 1950) of data, with a preset dictionary when one is given.</summary>
        public static byte[] Deflate(byte[] data, byte[] dictionary)
        {
            var z = new ZlibCodec();
            z.InitializeDeflate(CompressionLevel.Default, true);
            if (dictionary != null) z.SetDictionary(dictionary);
            var buffer = new byte[data.Length + 1024];
            (z.InputBuffer, z.NextIn, z.AvailableBytesIn) = (data, 0, data.Length);
            (z.OutputBuffer, z.NextOut, z.AvailableBytesOut) = (buffer, 0, buffer.Length);
            z.Deflate(FlushType.Finish);
            z.EndDeflate();
            return buffer[..(int)z.TotalBytesOut];
        }

        public static byte[] Pack(object o)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var w = new MessagePackWriter(buffer);
            Write(ref w, o);
            w.Flush();
            return buffer.WrittenSpan.ToArray();
        }

        static void Write(ref MessagePackWriter w, object o)
        {
            switch (o)
            {
                case null: w.WriteNil(); break;
                case bool b: w.Write(b); break;
                case string str: w.Write(str); break;
                case byte[] bin: w.Write(bin); break;
                case double d: w.Write(d); break;
                case int or long: w.Write(Convert.ToInt64(o)); break;
                case IDictionary map:
                    w.WriteMapHeader(map.Count);
                    foreach (DictionaryEntry e in map) { Write(ref w, e.Key); Write(ref w, e.Value); }
                    break;
                case IEnumerable list:
                    var items = list.Cast<object>().ToArray();
                    w.WriteArrayHeader(items.Length);
                    foreach (var item in items) Write(ref w, item);
                    break;
                default: throw new ArgumentException("cannot pack " + o.GetType());
            }
        }

        /// <summary>Strings that are not valid UTF-8 stay bytes, so byte payloads sent as legacy raw arrive whole.</summary>
        static object Read(ref MessagePackReader r)
        {
            switch (r.NextMessagePackType)
            {
                case MessagePackType.Nil: r.ReadNil(); return null;
                case MessagePackType.Boolean: return r.ReadBoolean();
                case MessagePackType.Integer: return r.ReadInt64();
                case MessagePackType.Float: return r.ReadDouble();
                case MessagePackType.Binary: return r.ReadBytes()?.ToArray();
                case MessagePackType.String:
                    var raw = r.ReadStringSequence()?.ToArray();
                    try { return Strict.GetString(raw); } catch (DecoderFallbackException) { return raw; }
                case MessagePackType.Array:
                    var a = new object[r.ReadArrayHeader()];
                    for (var i = 0; i < a.Length; i++) a[i] = Read(ref r);
                    return a;
                case MessagePackType.Map:
                    var n = r.ReadMapHeader();
                    var d = new Dictionary<object, object>();
                    for (var i = 0; i < n; i++) { var k = Read(ref r); d[k] = Read(ref r); }
                    return d;
                default: r.Skip(); return null;
            }
        }
    }
}
