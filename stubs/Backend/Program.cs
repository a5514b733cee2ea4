// Stand-in servers for the app's backend (shared/DESIGN.md "Stand-in servers"): RPC, key server, and HTTP (media,
// images, the update file, the feedback REST API) on 127.0.0.1, state in memory seeded from data/.
//   dotnet run --project stubs/Backend [-- rpcPort keyPort httpPort [dataDir]]      (defaults 2389 4200 8080)
// A line typed at the console pushes a notification to every connected client: `method [param | param ...]`,
// e.g. `newsupdate`, `pushtext greeting | title | text`, `pushurl ad | title | text | http://...`, `pushaction storyfmupdate | {}`.
using System.Net;
using System.Net.Sockets;

namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int Port(int i, int port) => args.Length > i ? int.Parse(args[i]) : port;
            var servers = new Servers(Environment.GetEnvironmentVariable("BRARONO_SERVER") ?? "127.0.0.1");
            var (rpc, key, http) = servers.Start(Port(0, 2389), Port(1, 4200), Port(2, 8080), args.Length > 3 ? args[3] : null);
            servers.Called += (method, p) => Console.WriteLine("rpc " + method);
            Console.WriteLine($"stand-in servers on {servers.Host}: rpc {rpc}, key server {key}, http {http}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', 2);
                if (words[0] == "") continue;
                var p = words.Length > 1 ? words[1].Split('|').Select(x => (object)x.Trim()).ToArray() : [];
                servers.Push(words[0], p);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>The three servers in one process; tests start them in-process on free loopback ports.</summary>
    public class Servers : IDisposable
    {
        public readonly string Host;
        public State State { get; private set; }
        readonly Listener rpcListener = new(), keyListener = new(), httpListener = new();
        Rpc rpc;

        public Servers(string host = "127.0.0.1") { Host = host; }

        /// <summary>Raised for each RPC request with its method and params; an AppError a handler throws is the call's answer.</summary>
        public event Action<string, object[]> Called { add => rpc.Called += value; remove => rpc.Called -= value; }

        /// <summary>Starts the servers (port 0 = a free port) and gives the bound ports.</summary>
        public (int Rpc, int Key, int Http) Start(int rpcPort = 0, int keyPort = 0, int httpPort = 0, string dataDir = null)
        {
            dataDir ??= Path.Combine(AppContext.BaseDirectory, "data");
            var http = new Http(dataDir);
            var httpBound = httpListener.Start(Host, httpPort, http.Serve);
            State = new State(dataDir, $"http://{Host}:{httpBound}/");
            rpc = new Rpc(State);
            return (rpcListener.Start(Host, rpcPort, rpc.Serve), keyListener.Start(Host, keyPort, KeyServer.Serve), httpBound);
        }

        /// <summary>Sends the notification [2, method, args...] to every connected client.</summary>
        public void Push(string method, params object[] args) => rpc.Notify(method, args);

        /// <summary>Adds an activation code: applying it makes the user a member of the level for the days given.</summary>
        public void AddActivationCode(string code, string level, int days, string precheck, string applied)
        {
            lock (State) State.Coupons[code] = new Coupon { Code = code, Level = level, Days = days, Precheck = precheck, Applied = applied };
        }

        /// <summary>Adds a story machine ("M..." id) with its folders of story instances, for a user to register.</summary>
        public void AddStoryMachine(string id, params (string Title, int[] Insts)[] dirs)
        {
            lock (State) State.Machines[id] = new Machine { Id = id, Dirs = dirs.ToList() };
        }

        public void Stop()
        {
            rpcListener.Stop();
            keyListener.Stop();
            httpListener.Stop();
        }

        public void Dispose() => Stop();
    }

    /// <summary>A TCP listener that serves each connection on its own task and closes them all on Stop.</summary>
    class Listener
    {
        TcpListener listener;
        readonly HashSet<TcpClient> open = new();

        public int Start(string host, int port, Func<TcpClient, Task> serve)
        {
            listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Start();
            _ = Accept(serve);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        async Task Accept(Func<TcpClient, Task> serve)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                lock (open) open.Add(client);
                _ = Task.Run(async () =>
                {
                    try { await serve(client); }
                    catch (Exception) { }
                    finally { lock (open) open.Remove(client); client.Dispose(); }
                });
            }
        }

        public void Stop()
        {
            listener?.Stop();
            lock (open) foreach (var client in open) client.Dispose();
        }
    }
}
