// Stands in for the Android platform services of Xamarin.Forms (what Forms.Init puts in Device.PlatformServices and
// Device.Info): the platform is "Android", work and timers run on the MainThread, nothing is drawn or measured.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Stubs.Forms
{
    class PlatformServices : IPlatformServices
    {
        readonly MainThread _main;

        public PlatformServices(MainThread main) { _main = main; }

        public string RuntimePlatform => Device.Android;
        public bool IsInvokeRequired => !_main.IsCurrent;
        /// <summary>
        /// Always Light in this stub, while the Android platform reads the device's night-mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _main.Enqueue(action);
        public void StartTimer(TimeSpan interval, Func<bool> callback) => _main.StartTimer(interval, callback);
        public Ticker CreateTicker() => new FrameTicker(_main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        // Android's text sizes in scaled pixels.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore();

        /// <summary>
        /// Only prints the uri here, while on Android the platform starts an activity to view it.
        /// </summary>
        public void OpenUriAction(Uri uri) => FormsPlatform.Show("open uri: " + uri);
        public void QuitApplication() => FormsPlatform.Show("quit");

        /// <summary>
        /// Gives an empty size request here, while the Android platform measures the view's native
        /// renderer.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
    }

    // A phone of 1080x1920 pixels at density 3.
    class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    // Animation frames every 16 ms on the MainThread while animations run.
    class FrameTicker : Ticker
    {
        readonly MainThread _main;
        int _run;

        public FrameTicker(MainThread main) { _main = main; }

        protected override void EnableTimer()
        {
            var run = ++_run;
            _main.StartTimer(TimeSpan.FromMilliseconds(16), () => { if (run == _run) SendSignals(-1); return run == _run; });
        }

        protected override void DisableTimer() => _run++;
    }

    // The application's isolated storage (UriImageSource's cache wants it), in a folder under the temporary folder.
    class FolderStore : IIsolatedStorageFile
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "forms-store");

        static string Full(string path) => Path.Combine(Root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult<DateTimeOffset>(File.GetLastWriteTimeUtc(Full(path)));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty in this stub, while the Android platform fills it with device styles such as
        /// TitleStyle and BodyStyle.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
