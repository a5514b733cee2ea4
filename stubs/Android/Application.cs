// Stand-in of the Android host (Xamarin.Android's Android.App.Application, Android.Content.Context, its package
// manager, resources and intents, Android.OS.Build, and Xamarin.Forms.Forms.Context of the Android platform): plain,
// only the members the project's code calls. The app's data folder is BRARONO_DATA, else ~/.local/share/BraroNo;
// the version is the entry assembly's; both can be set by the host or a test.
using System;
using System.IO;
using System.Reflection;
using Android.Content;
using Android.Content.PM;

namespace Android.App
{
    public class Application
    {
        static readonly Version EntryVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

        /// <summary>The app's data folder: FilesDir and CacheDir lie in it.</summary>
        public static string DataFolder { get; set; } = Environment.GetEnvironmentVariable("BRARONO_DATA") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "BraroNo");

        public static string VersionName { get; set; } = EntryVersion.ToString(3);

        public static int VersionCode { get; set; } = EntryVersion.Major * 10000 + EntryVersion.Minor * 100 + EntryVersion.Build;

        public static Context Context { get; } = new Context();
    }
}

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0,
        WorldReadable = 1,
    }

    public class Context : Java.Lang.Object
    {
        public string PackageName => "com.ralretix.braro";

        public Java.IO.File FilesDir => Folder("files");

        public Java.IO.File CacheDir => Folder("cache");

        public PackageManager PackageManager { get; } = new PackageManager();

        public Res.Resources Resources { get; } = new Res.Resources();

        public Stream OpenFileOutput(string name, FileCreationMode mode) =>
            new FileStream(Path.Combine(FilesDir.AbsolutePath, name), FileMode.Create, FileAccess.Write);

        /// <summary>No other app is here to open the intent: it is written to standard output.</summary>
        public void StartActivity(Intent intent) => Console.WriteLine("StartActivity: " + intent.Action + " " + intent.Data);

        static Java.IO.File Folder(string name) =>
            new Java.IO.File(Directory.CreateDirectory(Path.Combine(App.Application.DataFolder, name)).FullName);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }
    }
}

namespace Android.Content.PM
{
    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            new PackageInfo { VersionName = App.Application.VersionName, VersionCode = App.Application.VersionCode };
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    /// <summary>A 1080 x 1920 phone screen at 480 dpi.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels => 1080;
        public int HeightPixels => 1920;
        public float Xdpi => 480;
        public float Ydpi => 480;
        public float Density => 3;
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _uri;

        Uri(string uri)
        {
            _uri = uri;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => _uri;
    }
}

namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            public static string Release => "13";
        }
    }
}

namespace Xamarin.Forms
{
    public static partial class Forms
    {
        public static Context Context => Android.App.Application.Context;
    }
}
