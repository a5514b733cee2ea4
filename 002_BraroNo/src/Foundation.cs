/*
 * Holds the app's shared state: database, settings, RPC client, session, story player, logging and
 * news handling. Init must run before the database, Settings or logging are used; it completes a
 * task that IsAppleReviewing waits on. Several properties raise PropertyChanged only when their
 * value really changes, so bound views refresh without repeated events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.DependencyServices;
using BraroNo.Helpers;
using BraroNo.Models;
using LeanCloudFeedBack;
using Plugin.Connectivity;
using SQLite.Net;
using SQLite.Net.Interop;
using storyplayer;
using Xamarin.Forms;
using StoryPlayer.Core;
using Newtonsoft.Json;

namespace BraroNo
{
		/// <summary>
		/// Static holder through which other code can reach a Foundation instance.
		/// </summary>
		public class SharedObjects
		{
			public static Foundation Foundation;
		}

		public class Foundation : INotifyPropertyChanged
		{
			public DBConn DefaultDb;
			public SystemSettings Settings;
			public static ILogging Logging;

			public string PersonalFolder;

			public Session Session;

			private Models.StoryPlayer rt;

			public Models.StoryPlayer StoryPlayer
			{
				get{ return rt; }
				set
				{
					// Same instance or equal value: no notification.
					if(object.Equals(rt, value))
						return;

					rt = value;
					OnPropertyChanged();
				}
			}

			public RpcHelper RpcClient { get; }

			public IDataCacheManager DataCacheManager;
			public string CacheDir;

			public SimpleTimer PlayerTimer;
			public IAppUpdateClient AppUpdateClient;
			public NotifyActionManager NotifyActonManager;
			public UserFeedbackAgent UserFeedbackAgent = UserFeedbackAgent.ShareInstance.Value;

			private VersionInfo ru;

			public VersionInfo NewVersionInfo
			{
				get { return ru;}
				set
				{
					if(object.Equals(ru, value))
						return;

					ru = value;
					OnPropertyChanged();
				}
			}

			private string rv;

			public string AppSource
			{
				get { return rv; }
				private set
				{
					if (string.Equals(rv, value, StringComparison.Ordinal))
						return;

					rv = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Completed by Init; SetResult throws if called again, so Init can succeed only once
			/// per instance.
			/// </summary>
			private readonly TaskCompletionSource<bool> _initDoneTcs = new TaskCompletionSource<bool>();

			/// <summary>
			/// Example: AutoPlay on in settings, on cellular with cellular playback off, gives
			/// false.
			/// </summary>
			public bool AutoPlay => Helpers.Settings.AutoPlay && CanPlayInCurrentNetwork;

			public bool CanPlayInCurrentNetwork => FreeNet || Helpers.Settings.PlayInCellular;

			private ObservableRangeCollection<bool> _notifyFilter;

			/// <summary>
			/// Backed by a settings string of '0'/'1' characters, e.g. "101" becomes true, false,
			/// true; the cached collection is refilled in place on each get, so bindings keep one
			/// instance.
			/// </summary>
			public ObservableRangeCollection<bool> NotifyFilter
			{
				get
				{
					var notifyFilter = Helpers.Settings.NotifyFilter;
					if (_notifyFilter == null)
					{
						_notifyFilter = new ObservableRangeCollection<bool>(new bool[notifyFilter.Length]);
					}

					for (var i = 0; i < notifyFilter.Length; i++)
					{
						_notifyFilter[i] = notifyFilter[i] == '1';
					}

					return _notifyFilter;
				}
				set
				{
					// Compared with what is stored, not by reference: the getter's own collection,
					// changed and assigned back, is still saved.
					if (value.SequenceEqual(Helpers.Settings.NotifyFilter.Select(c => c == '1')))
						return;

					// Writes one character per flag, e.g. true, false gives "10".
					var nf = "";
					foreach (var b in value)
					{
						nf += b ? "1" : "0";
					}
					Helpers.Settings.NotifyFilter = nf;
					OnPropertyChanged();
				}
			}

			private bool? rw;

			/// <summary>
			/// Setting it also raises CurrentNetWorkChange, since that value depends on it.
			/// </summary>
			private bool? _preFreeNet
			{
				get { return rw;}
				set
				{
					if (rw == value)
						return;

					rw = value;
					OnPropertyChanged(nameof(CurrentNetWorkChange));
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// WiFi or Desktop connections count as free; anything else is treated as metered.
			/// </summary>
			private static bool FreeNet=>CrossConnectivity.Current
				.ConnectionTypes.Any(x => x == Plugin.Connectivity.Abstractions.ConnectionType.WiFi ||
				                          x == Plugin.Connectivity.Abstractions.ConnectionType.Desktop);

			/// <summary>
			/// The getter has a side effect: it stores the current state. First call: previous is
			/// null, returns false. WiFi then cellular: true, false differ, returns true; an
			/// immediate repeat returns false.
			/// </summary>
			public bool CurrentNetWorkChange
			{
			    get
			    {
			        var freeNet = FreeNet;
					var notify = _preFreeNet != freeNet &&_preFreeNet!=null;
			        _preFreeNet = freeNet;
					return notify;
			    }
			}

		    public Foundation()
			{
				RpcClient = new RpcHelper();
				NotifyActonManager = new NotifyActionManager();
			}

			public bool Init(ISQLitePlatform platform, string folder, ILogging logging, object wechatSharing, string appSource ="")
			{
				// Marks unobserved task exceptions as observed and reports them instead of letting
				// them escalate.
				TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
				
				PersonalFolder = folder;
				Logging = logging;
				Logging.FileName = PersonalFolder + "/info.log";
				// The log file and database both live in the personal folder.
				DefaultDb = new DBConn(platform, PersonalFolder + "/app.db");
				var results = new[]
				{
					DefaultDb.CreateTable<SystemSettings>(),
					DefaultDb.CreateTable<AccountInfo>(),
					DefaultDb.CreateTable<BabyInfo>(),
					DefaultDb.CreateTable<StoryBookInfo>(),
					DefaultDb.CreateTable<AppNews>()
				};

				// If any table creation fails, initialization fails.
				if (!Array.TrueForAll(results, r => r >= 0))
					return false;

				// Settings load only after the tables exist.
				Settings = SystemSettings.Load(DefaultDb);
				AppSource = appSource;
				_initDoneTcs.SetResult(true);
				return true;
			}

			static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
			{
				e.SetObserved();
				Xamarin.Insights.Report(e.Exception);
			}

			/// <summary>
			/// Needs Init and a non-null StoryPlayer; selects the saved channel as current and
			/// loads its play queue.
			/// </summary>
			public void SetChannel()
			{
				var currentChannel = Settings.LoadChannelInfo();
				currentChannel.IsCurrentItem = true;
				StoryPlayer.SelectMedia(currentChannel, currentChannel.LoadPlayQueue, ContentInitiative.PUSH);
			}

			/// <summary>
			/// Logging is static and set by Init, so logging before Init fails.
			/// </summary>
			public static void WriteLog(string msg)
			{
				Logging.WriteLog(msg);
			}

			#region AppStoreAudit (非主流程，可能正在审核中)
			internal class AppleLookupResult
			{
				public int resultCount { get; set; }
				public IList<IDictionary<string, object>> results { get; set; }
			}

			private bool? _isAppleReviewing;

			/// <summary>
			/// Non-iOS builds or builds with an app source always return false; otherwise the first
			/// result, true or false, is cached for the process. The store version is compared with
			/// the local one: store 1.2.0, local 1.3.0 gives true. A missing "version" key defaults
			/// to "0.0.0" and is added to the result dictionary.
			/// </summary>
			public async Task<bool> IsAppleReviewing()
			{
				if (Device.RuntimePlatform != Device.iOS)
				{
					return false;
				}

				await _initDoneTcs.Task;

				if (!string.IsNullOrEmpty(AppSource))
				{
					return false;
				}

				if(_isAppleReviewing.HasValue)
					return _isAppleReviewing.Value;

				using (var hc = new System.Net.Http.HttpClient())
				{
					var ret = await hc.GetStringAsync("https://itunes.apple.com/cn/lookup?id=YOUR_APP_STORE_ID");
					var r = JsonConvert.DeserializeObject<AppleLookupResult>(ret);

					// 非AppStore上架版本
					if (r.resultCount == 0)
					{
						_isAppleReviewing = true;
						return _isAppleReviewing.Value;
					}

					var u = r.results[0];
					var aV = new Version((dynamic) u.GetOrCreate("version", "0.0.0"));
					var mV = new Version(AppUpdateClient.VersionName);
					_isAppleReviewing = aV < mV;
					return _isAppleReviewing.Value;
				}
			}

			#endregion

			#region 新闻

			/// <summary>
			/// Fetches news over RPC and stores it in the local database.
			/// </summary>
			public async Task PullNews()
			{
				var newses = await RpcClient.PullNews(false);
				AppNews.SaveToDB(DefaultDb, newses);
			}

			/// <summary>
			/// Shows the highest-priority stored news as a notification, then marks it seen and
			/// saves it back.
			/// </summary>
			public void PushNewsNotification()
			{
				var news = AppNews.GetHighestPriorityNews(DefaultDb);
				if (news == null)
				{
					return;
				}

				DependencyService.Get<INotificationController>().PushUrl(news.Title, news.Desc, news.Url);
				news.HadBeenSeen = true;
				AppNews.SaveToDB(DefaultDb, news);
			}
			#endregion

			public event PropertyChangedEventHandler PropertyChanged;

			public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}



}
