// The start (shared/DESIGN.md): does what 003_BraroNo/src/Droid/MainActivity.cs OnCreateReal does, on the stand-in
// Xamarin.Forms platform (stubs/Forms) and the stand-in Android host (stubs/Android). MainActivity's signature check
// stays in force there; this start begins behind it. Settings: BRARONO_SERVER (host of the servers, default 127.0.0.1)
// and BRARONO_DATA (the app's data folder).
using System;
using System.Threading;
using LeanCloudFeedBack;
using Stubs.Forms;

namespace BraroNo.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            FormsPlatform.Init();
            if (Start() == null)
                return 1;
            var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cts.Cancel(); };
            FormsPlatform.Run(cts.Token);
            return 0;
        }

        /// <summary>OnCreateReal: the app on the main thread (call it there after FormsPlatform.Init); null when Init fails.</summary>
        public static Foundation Start()
        {
            var server = Environment.GetEnvironmentVariable("BRARONO_SERVER") ?? "127.0.0.1";
            UriManager.RpcHost = UriManager.KeySvrHost = server;
            LeanCloudHttpClient.BaseUrl = new Uri($"http://{server}:8080/1.1/");
            // The package's version is the one this project declares (also when a test is the process).
            Android.App.Application.VersionName = typeof(Program).Assembly.GetName().Version.ToString(3);

            var fd = SharedObjects.Foundation = new Foundation();
            var dataPath = Android.App.Application.DataFolder;
            System.IO.Directory.CreateDirectory(dataPath);
            if (!fd.Init(new SQLite.Net.Platform.XamarinAndroid.SQLitePlatformAndroid(), dataPath, new Droid.Logging(), null, ""))
            {
                Console.WriteLine("[host] the app's data could not be opened in " + dataPath);
                return null;
            }
            fd.CacheDir = Android.App.Application.Context.CacheDir.AbsolutePath;
            fd.DataCacheManager = new StoryPlayer.Core.DataCacheManager(dataPath, fd.CacheDir, fd.Settings.CacheSize);
            fd.AppUpdateClient = new StoryPlayer.Core.AppUpdateClient();
            // MainActivity shows the update's download in a notification with a progress bar.
            fd.AppUpdateClient.ProgressChanged += e => Console.WriteLine($"[notification] 正在下载 | {(e.HasError ? "error" : $"{e.Done}/{e.Total}")}");
            fd.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Foundation.StoryPlayer) && fd.StoryPlayer != null)
                    fd.StoryPlayer.PlayStateChanged += state =>
                        Console.WriteLine($"[player] {state}: {fd.StoryPlayer.CurrentStoryInfo?.ProductTitle}");
            };
            FormsPlatform.LoadApplication(new App(fd));
            return fd;
        }
    }
}
