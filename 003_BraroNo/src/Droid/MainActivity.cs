/*
 * Hosts the Xamarin.Forms app on Android. Startup runs only when a SHA-1 hash of one of the
 * package's signing certificates matches a built-in value; it then sets up analytics, crash
 * logging and a shared Foundation object that later activity instances reuse. Player state changes
 * from Foundation become service intents. App-update download progress drives a single
 * notification that ends with an install action. Exiting takes a second back press within five
 * seconds, and OnDestroy pauses playback and removes the handlers attached at startup.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Java.Util;

using Com.Umeng.Analytics;
using storyplayer;
using Xamarin.Forms;

using talnenex_sdk;

using Foundation = BraroNo.Foundation;
using PlayState = StoryPlayer.Core.PlayState;


namespace BraroNo.Droid
{
	[Activity (Label = "BraroNo",
			   Theme = "@style/Theme.Main",
               LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
               ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
               ScreenOrientation = ScreenOrientation.Portrait,
               Exported = true)]
    [IntentFilter(new[] {"com.jalvabex.talnenex.sdk.action.ACTION_SDK_RESP_ACTIVITY", "ACTION_HANDLE_APP_REGISTER"},
        Categories = new[] {"android.intent.category.DEFAULT"})]
    public class MainActivity :global::Xamarin.Forms.Platform.Android.FormsApplicationActivity
	{
		// The download notification's builder and manager stay null until the first progress
		// event, which is why ClearDownloadNotification checks _mMgr.
		private NotificationCompat.Builder _mBuilder;
		private NotificationManager _mMgr;
		// True from the first progress event of a download until completion; the first event after
		// completion builds a new notification.
		private bool _isDownloading;
		// Path of the downloaded APK, copied from AppUpdateClient at startup and used by the
		// install intent.
		private string _apkAbsouluteName;
		// A fixed id, so each progress update replaces the same notification;
		// NotificationController's ids run from 112 to 1000 and do not collide with it.
		const int AppUpdateNotifyId = 111;
		// Set by a first back press and cleared by a 5-second timer; while it is set, the next
		// back press exits.
		private bool _pendingExit;

        protected override void OnCreate(Bundle bundle)
        {
            // Signatures are requested so that the installed package's certificates can be hashed.
            var packageInfo = this.PackageManager.GetPackageInfo(this.PackageName, PackageInfoFlags.Signatures);
            using (var sha1 = SHA1.Create())
            {
                // Hashes each certificate with SHA-1 and compares it byte for byte with a fixed
                // 20-byte value; one match is enough.
                var passed = packageInfo.Signatures.Select(signature => signature.ToByteArray())
                             .Select(ba =>
                             {
                                 return sha1.ComputeHash(ba);
                             }).Any(h => h.SequenceEqual(new byte[]
                             {
                    0xca, 0xbe, 0x45, 0x4a, 0xfd, 0x1c, 0x93, 0xe, 0x29, 0xb5, 0x5d,
                    0x9c, 0xb0, 0x77, 0x3d, 0x49, 0x2f, 0x9a, 0xaf, 0x5a
                             }));
                // The real startup, including base.OnCreate, runs only when a certificate matches.
                if (passed)
                {
                    OnCreateReal(bundle);
                }

            }
        }

        private void OnCreateReal(Bundle bundle )
		{
			// The guard keeps Insights from being initialized again when the activity is recreated
			// in the same process.
			if (!Xamarin.Insights.IsInitialized)
			{
                Xamarin.Insights.Initialize("YOUR_INSIGHTS_API_KEY", this.ApplicationContext.ApplicationContext);
			}
			// The handler appends unhandled exceptions to errlog.txt.
			AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
			base.OnCreate (bundle);
			// The app source is read first because it becomes the Umeng channel and is also passed
			// to Foundation.Init.
			var appSource = GetAppSource ();
			UmengInit (appSource);
			global::Xamarin.Forms.Forms.Init (this, bundle);

		    Foundation fd = null;
            // A Foundation left by an earlier activity instance in this process is reused, and
            // only its gatekeeper is restarted; OnBackPressed stops it on exit.
            if (SharedObjects.Foundation != null)
            {
                fd = SharedObjects.Foundation;
                fd.Session.StartGateKeeper();
            }
            else
            {
                // On the first launch in the process, the new Foundation is stored in
                // SharedObjects so that OnNewIntent and later activity instances reuse it.
                fd = SharedObjects.Foundation = new Foundation();
                var dataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                fd.Init(new SQLite.Net.Platform.XamarinAndroid.SQLitePlatformAndroid(), dataPath, new Logging(), null, appSource);
                //break circle dependencies.
                fd.CacheDir = ApplicationContext.CacheDir.AbsolutePath;

                // The cache manager is created after CacheDir is set because it takes CacheDir and
                // the configured cache size.
                fd.DataCacheManager = new StoryPlayer.Core.DataCacheManager(dataPath, fd.CacheDir, fd.Settings.CacheSize);
                fd.AppUpdateClient = new StoryPlayer.Core.AppUpdateClient();
            }
            // The handler is attached per activity instance, and OnDestroy detaches it, so a
            // reused Foundation does not keep calling a destroyed activity.
            fd.AppUpdateClient.ProgressChanged += ProgressChanged;
            _apkAbsouluteName = fd.AppUpdateClient.AppAbsoluteName;
            LoadApplication(new App(fd));
            InitPlayService(fd);
        }

		private void UmengInit(string appSource)
		{
			//初始化umeng。
			AnalyticsConfig.SetAppkey(this, "YOUR_UMENG_APPKEY");
			// The channel is the value from GetAppSource, and Umeng's own capture of uncaught
			// exceptions is turned off.
			AnalyticsConfig.SetChannel(appSource);
			MobclickAgent.SetCatchUncaughtExceptions(false);
		}


		// Returns the app source saved in private preferences under key "s". If nothing is saved
		// yet, the manifest's "appsource" metadata is saved and returned, so once stored the value
		// stays fixed even if a later APK carries another one. If neither exists, it returns "".
		protected string GetAppSource()
		{
			var appInfo =
					 PackageManager.GetApplicationInfo(PackageName, Android.Content.PM.PackageInfoFlags.MetaData);
			var metaInfo = appInfo.MetaData.GetString("appsource");
			var spreference = GetPreferences(FileCreationMode.Private);
			var savedAppSource = spreference.GetString("s", "");
		    if (
		        string.IsNullOrEmpty(savedAppSource) //The current versions of apk haven't stored the app source.
		        && !string.IsNullOrEmpty(metaInfo))//The new version of apk has stored the app source. We save it.
		    {
                var editor = spreference.Edit();
                editor.PutString("s", metaInfo);
                editor.Commit();
                savedAppSource = metaInfo;
		    }
            return savedAppSource;
		}

		private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			WriteLogFile((System.Exception)args.ExceptionObject);
		}

		private static void WriteLogFile(System.Exception e)
		{
			// Writes to errlog.txt in the personal folder, appending to what is already there.
			var filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/errlog.txt";
			var content = DateTime.Now + " " + e.Message + "\n" + e.StackTrace + "\n\n\n";
			System.IO.File.AppendAllText(filePath, content); //Log file format:  date time message\n
			//stackTrace\n\n
		}

        // Returns without subscribing when there is no player; StopPlayService checks the same
        // condition, so the two calls stay paired.
        private void InitPlayService(Foundation fd)
        {
            if (fd == null || fd.StoryPlayer == null)
                return;
            fd.StoryPlayer.PlayStateChanged += PlayerStateChangedHandler;
        }

        private void StopPlayService(Foundation fd)
        {
            if (fd == null || fd.StoryPlayer == null)
                return;
            fd.StoryPlayer.PlayStateChanged -= PlayerStateChangedHandler;
            // Asks the service matched by the QUIT action to stop.
            ApplicationContext.StopService(new Intent("com.ralretix.action.QUIT"));
        }

        // Maps each player state to a service action. Stop is sent as PAUSE, and any other state
        // sends nothing.
        void PlayerStateChangedHandler(StoryPlayer.Core.PlayState s)
        {
            Intent intent;
            switch (s)
            {
                case (PlayState.Playing):
                    intent = new Intent("com.ralretix.action.PLAY");
                    break;
                case (PlayState.Paused):
                    intent = new Intent("com.ralretix.action.PAUSE");
                    break;
                case (PlayState.Stop):
                    intent = new Intent("com.ralretix.action.PAUSE");
                    break;
                case (PlayState.Quit):
                    intent = new Intent("com.ralretix.action.QUIT");
                    break;
                default:
                    return;
            }
            StartService(intent);
        }

		// Creates a new builder with the download title and empty text; it is called only when a
		// download starts.
		private void InitDownloadNotification()
		{
			_mMgr = (NotificationManager)GetSystemService(Context.NotificationService);
			_mBuilder = new NotificationCompat.Builder(this);

			_mBuilder.SetContentTitle("正在下载卡哚讲故事")
					 .SetContentText("")
					 .SetSmallIcon(Resource.Drawable.icon);
		}

		private void ClearDownloadNotification()
		{
			if (_mMgr == null)
				return;
			_mMgr.Cancel(AppUpdateNotifyId);
		}

		// Updates the download notification. A Total of -1 or 0 means the size is unknown: the bar
		// is indeterminate, and a Done of -1 marks completion. With a known size, Done 2,500,000
		// of Total 10,000,000 gives (2,500,000*100)/10,000,000 = 25 percent, and Done equal to
		// Total marks completion. On completion the bar is replaced by install text and
		// _isDownloading is cleared.
		public void ProgressChanged(storyplayer.ProgressEventArgs e)
		{
			if (!_isDownloading)
			{
				ClearDownloadNotification();
				InitDownloadNotification();
				_isDownloading = true;
			}
			// An error removes the notification but leaves _isDownloading true, so later events
			// reuse the existing builder.
			if (e.HasError)
			{
				ClearDownloadNotification();
				return;
			}
			if (e.Total == -1 || e.Total == 0)
			{
				_mBuilder.SetProgress(0, 0, true);
				if (e.Done == -1)
				{
					_mBuilder.SetContentText("下载已完成,点击安装")
						.SetProgress(0, 0, false);
					_isDownloading = false;
					SetInstallIntent(_mBuilder);
				}
				_mMgr.Notify(AppUpdateNotifyId, _mBuilder.Build());
				return;
			}
			
			if (e.Total != e.Done)
			{
				// Multiplying by 100 before dividing keeps the percentage from truncating to 0
				// with integer counts.
				int percent = (int) ((e.Done*100)/e.Total);
				_mBuilder.SetProgress(100, percent, false);
			}
			else
			{
				//置进度条状态
				_mBuilder.SetContentText("下载已完成,点击安装")
					.SetProgress(0, 0, false);
				//设置‘安装’按钮
				SetInstallIntent(_mBuilder);
				_isDownloading = false;
			}
			_mMgr.Notify(AppUpdateNotifyId, _mBuilder.Build());
		}

		// Sets the notification's tap action to open the downloaded APK with the handler for the
		// Android package type. NewTask is needed because the activity is started from a
		// notification rather than from an activity.
		private void SetInstallIntent(NotificationCompat.Builder builder)
		{
			if (builder == null)
				throw new ArgumentNullException("builder");
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(_apkAbsouluteName)), "application/vnd.android.package-archive");
			intent.SetFlags(ActivityFlags.NewTask);
			// The current millisecond (0–999) serves as the request code, and UpdateCurrent
			// refreshes a matching pending intent rather than creating a new one.
			var notifyId = DateTime.Now.Millisecond;
			var pendingIntent = PendingIntent.GetActivity(ApplicationContext, notifyId, intent, PendingIntentFlags.UpdateCurrent);
			builder.SetContentIntent(pendingIntent);
		}


		// Taps on notifications that target this SingleTop activity arrive here. Their string
		// extras go to Foundation's action manager, or are dropped when there is no Foundation.
		protected override void OnNewIntent(Android.Content.Intent intent)
		{
			var fd = SharedObjects.Foundation;
			var dict = NotificationController.GetExtraDictOfIntent(intent);
			if (fd != null)
				fd.NotifyActonManager.DealNotifyAction(dict);
			base.OnNewIntent(intent);
		}

		public override void OnBackPressed()
		{
			// Exits when DoBack is true or when a back press came within the last 5 seconds; in
			// the second case it also stops the session gatekeeper.
			if ((((App)Xamarin.Forms.Application.Current).DoBack) || _pendingExit)
			{
				base.OnBackPressed();
				if (_pendingExit)
					((App) Xamarin.Forms.Application.Current).Foundation.Session.StopGateKeeper();
				return;
			}
			_pendingExit = true;
			// The token fires after 5 seconds, and its callback clears _pendingExit, which ends
			// the window for a second press.
			var source = new CancellationTokenSource(5000); // 5000 ms
			var token = source.Token;
			token.Register(() =>
			{
				_pendingExit = false;
			});
			Toast.MakeText(this, "再按一次返回退出卡哚讲故事", ToastLength.Long).Show();
		}

		#region 友盟统计
		// Umeng session tracking follows the activity's resume and pause.
		protected override void OnResume()
		{
			base.OnResume();
			MobclickAgent.OnResume(this);
		}

		protected override void OnPause()
		{
			base.OnPause();
			MobclickAgent.OnPause(this);
		}
		#endregion

		// Pauses playback, stops the play service and detaches from update progress, so the
		// Foundation kept in SharedObjects no longer calls this activity. It then removes the
		// download notification.
		protected override void OnDestroy()
		{
			base.OnDestroy();
            var foundation = ((App)Xamarin.Forms.Application.Current).Foundation;
            foundation.StoryPlayer.Pause();
            StopPlayService(foundation);
            foundation.AppUpdateClient.ProgressChanged -= ProgressChanged;
			ClearDownloadNotification();
		}
	}
}
