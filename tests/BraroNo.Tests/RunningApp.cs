using System.Reflection;
using Backend;
using BraroNo.Models;
using BraroNo.Host;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;

// The app and the Forms stand-in are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroNo.Tests
{
    // The app started through the host's own wiring, on a main thread of its own, against servers in-process.
    public sealed class RunningApp : IDisposable
    {
        public readonly Servers Servers;
        public readonly string DataDir;
        public readonly List<(string Method, object[] Args)> Calls = new();
        public readonly List<string> Shown = new();
        public Foundation Fd { get; private set; }
        CancellationTokenSource _cts;
        Thread _main;

        public RunningApp(Servers servers = null, string dataDir = null)
        {
            Servers = servers ?? new Servers();
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("braro").FullName;
            if (servers == null)
            {
                var ports = Servers.Start();
                UriManager.RpcPort = ports.Rpc;
                UriManager.KeySvrPort = ports.Key;
            }
            Servers.Called += (method, args) => { lock (Calls) Calls.Add((method, args)); };
            FormsPlatform.Shown += OnShown;
        }

        void OnShown(string line) { lock (Shown) Shown.Add(line); }

        public async Task<RunningApp> Start()
        {
            Android.App.Application.DataFolder = DataDir;
            Android.Media.AudioTrack.AudioOut = Path.Combine(DataDir, "out.pcm");
            FormsPlatform.Init();
            // As a fresh process: an RPC client of its own, not the one an earlier start's handlers hold.
            DependencyService.Register<StoryPlayer.Core.IMsgPackRpcClient, StoryPlayer.Core.TcpMsgPackRpcClient>();
            // The host's notifications, also when an earlier test's DependencyService look-up ran before the host was loaded.
            DependencyService.Register<DependencyServices.INotificationController, NotificationController>();
            _cts = new CancellationTokenSource();
            _main = new Thread(() => FormsPlatform.Run(_cts.Token)) { IsBackground = true };
            _main.Start();
            Fd = await Device.InvokeOnMainThreadAsync(() => Host.Program.Start());
            return this;
        }

        // A Foundation with its session's gates open behind an App without its constructor (which builds the whole UI),
        // for tests that need only App.RpcClient.
        public static Foundation BareFoundation()
        {
            var fd = new Foundation();
            fd.Session = new Session(fd);
            fd.Session.RpcConnected.IsPaused = fd.Session.UserLogined.IsPaused = false;
            var app = (App)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(App));
            app.Foundation = fd;
            Application.Current = app;
            return fd;
        }

        // An element and all its logical descendants, as the pages' own lookups walk them.
        public static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        public bool Called(string method) { lock (Calls) return Calls.Any(c => c.Method == method); }

        // The server answers the first call of the method whose params match with an error (500), as a failing server does.
        public void FailOnce(string method, Func<object[], bool> match)
        {
            var failed = 0;
            Servers.Called += (m, p) => { if (m == method && match(p) && Interlocked.Exchange(ref failed, 1) == 0) throw new Backend.AppError(500); };
        }

        // How many handlers the long-lived player's PropertyChanged holds (each page's view model that follows it adds some).
        public static int PlayerHandlers(Models.StoryPlayer sp) =>
            ((Delegate)typeof(Models.StoryPlayer).GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sp))?.GetInvocationList().Length ?? 0;

        public static async Task Until(Func<bool> condition, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(100))
                if (DateTime.Now > end) throw new TimeoutException();
        }

        // As the process ends: the app's loops and connections stop, the servers keep their state.
        public async Task Close()
        {
            FormsPlatform.Shown -= OnShown;
            Fd.Session.StopGateKeeper();
            try { await Fd.StoryPlayer.Stop(); } catch (OperationCanceledException) { }
            await Fd.RpcClient.Disconnect();
            _cts.Cancel();
            _main.Join();
            SharedObjects.Foundation = null;
            // The pages of this app hear no more messages (the next Start subscribes the platform's alerts again).
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        public void Dispose()
        {
            if (SharedObjects.Foundation != null) Close().Wait();
            Servers.Dispose();
        }
    }
}
