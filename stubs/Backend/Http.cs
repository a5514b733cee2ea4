// Stand-in for the app's backend: the HTTP server. Serves the files of data/ (media as audio/mpeg, unencrypted; images;
// the update file) with HEAD and Range GET (206 + Content-Range), and the LeanCloud feedback REST calls of
// 004_LeanCloudFeedBack under /1.1/ (shared/notes/code-core.md section 5), kept in memory. One request per connection.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Backend
{
    public class Http
    {
        static readonly Dictionary<string, string> Types = new()
        {
            [".mp3"] = "audio/mpeg", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".html"] = "text/html; charset=utf-8",
            [".apk"] = "application/vnd.android.package-archive", [".json"] = "application/json",
        };
        readonly string root;
        readonly Dictionary<string, JsonObject> feedback = new();
        readonly Dictionary<string, List<JsonObject>> threads = new();

        public Http(string dataDir) { root = Path.GetFullPath(dataDir); }

        public async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int end;
            while ((end = buffer.ToArray().AsSpan().IndexOf("\r\n\r\n"u8)) < 0)
            {
                var n = await stream.ReadAsync(chunk);
                if (n == 0) return;
                buffer.Write(chunk, 0, n);
            }
            var lines = Encoding.UTF8.GetString(buffer.ToArray(), 0, end).Split("\r\n");
            // A header field sent twice makes ToDictionary throw here, whereas HTTP lets such
            // fields repeat.
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var body = new MemoryStream();
            body.Write(buffer.ToArray(), end + 4, (int)buffer.Length - end - 4);
            // Only Content-Length sets how much body is read; HTTP/1.1 also allows a chunked
            // request body, which is not decoded here.
            var length = int.Parse(headers.GetValueOrDefault("Content-Length", "0"));
            while (body.Length < length)
            {
                var n = await stream.ReadAsync(chunk);
                if (n == 0) return;
                body.Write(chunk, 0, n);
            }
            var request = lines[0].Split(' ');
            var (method, target) = (request[0], request[1]);
            var path = Uri.UnescapeDataString(target.Split('?')[0]);
            if (path.StartsWith("/1.1/"))
            {
                JsonNode reply;
                lock (feedback) reply = Feedback(method, path[5..].Trim('/').Split('/'), HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : ""),
                    body.Length > 0 ? JsonNode.Parse(body.ToArray()) as JsonObject : null);
                await Send(stream, reply == null ? 404 : 200, "application/json; charset=utf-8",
                    Encoding.UTF8.GetBytes((reply ?? new JsonObject { ["code"] = 101, ["error"] = "Object not found." }).ToJsonString()), method == "HEAD");
                return;
            }
            var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file) || method is not ("GET" or "HEAD"))
            {
                await Send(stream, 404, "text/plain", "not found"u8.ToArray(), method == "HEAD");
                return;
            }
            var type = Types.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
            var all = await File.ReadAllBytesAsync(file);
            var range = headers.GetValueOrDefault("Range");
            if (range == null || !range.StartsWith("bytes="))
            {
                await Send(stream, 200, type, all, method == "HEAD", "Accept-Ranges: bytes");
                return;
            }
            // Only one range of the form bytes=first-[last] is served: a suffix range such as
            // bytes=-500, which HTTP reads as the last 500 bytes, fails on parsing the empty
            // start, and a list of ranges fails too.
            var ends = range[6..].Split('-');
            var from = long.Parse(ends[0]);
            var to = Math.Min(ends[1] == "" ? all.Length - 1 : long.Parse(ends[1]), all.Length - 1);
            if (from > to)
                await Send(stream, 416, type, [], method == "HEAD", $"Content-Range: bytes */{all.Length}");
            else
                await Send(stream, 206, type, all[(int)from..(int)(to + 1)], method == "HEAD", $"Content-Range: bytes {from}-{to}/{all.Length}");
        }

        static async Task Send(NetworkStream stream, int status, string type, byte[] body, bool head, params string[] extra)
        {
            var text = $"HTTP/1.1 {status} {(status is 200 or 206 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n"
                + string.Concat(extra.Select(e => e + "\r\n")) + "Connection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
            if (!head) await stream.WriteAsync(body);
        }

        /// <summary>The feedback calls: path is ["feedback"], ["feedback", id] or ["feedback", id, "threads"]; null means not found.</summary>
        JsonNode Feedback(string method, string[] path, System.Collections.Specialized.NameValueCollection query, JsonObject body)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            if (path[0] != "feedback") return null;
            if (path.Length == 1 && method == "GET")
            {
                var where = JsonNode.Parse(query["where"] ?? "{}").AsObject();
                return new JsonObject { ["results"] = new JsonArray(feedback.Values
                    .Where(f => where.All(w => f[w.Key]?.ToString() == w.Value?.ToString())).Select(f => (JsonNode)f.DeepClone()).ToArray()) };
            }
            if (path.Length == 1 && method == "POST")
            {
                var id = Guid.NewGuid().ToString("N")[..24];
                body["objectId"] = id;
                body["status"] ??= "open";
                (body["createdAt"], body["updatedAt"]) = (now, now);
                (feedback[id], threads[id]) = (body, new());
                return new JsonObject { ["objectId"] = id, ["createdAt"] = now };
            }
            if (!feedback.TryGetValue(path[1], out var item)) return null;
            switch (method, path.Length)
            {
                case ("PUT", 2):
                    foreach (var (key, value) in body) item[key] = value?.DeepClone();
                    item["updatedAt"] = now;
                    return new JsonObject { ["updatedAt"] = now };
                case ("DELETE", 2):
                    (_, _) = (feedback.Remove(path[1]), threads.Remove(path[1]));
                    return new JsonObject();
                case ("POST", 3):
                    body["objectId"] = Guid.NewGuid().ToString("N")[..24];
                    body["createdAt"] = now;
                    threads[path[1]].Add(body);
                    return new JsonObject { ["objectId"] = body["objectId"].DeepClone(), ["createdAt"] = now };
                case ("GET", 3):
                    return new JsonObject { ["results"] = new JsonArray(threads[path[1]].Select(t => (JsonNode)t.DeepClone()).ToArray()) };
                default:
                    return null;
            }
        }
    }
}
