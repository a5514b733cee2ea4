/*
 * Builds the app shell: it wires the device resolver, starts Foundation setup on a background
 * task, and picks the first page for the platform. The constructor does not wait for that task;
 * the main page's first Appearing handler awaits it, shows a loading state while the session
 * finishes, then pulls news, checks for updates and starts the story player in parallel.
 * Foundation is assigned before the task starts because InitRpcNotifyEventHandler, run inside the
 * task, reads it through the field.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using XLabs.Ioc;
using StoryPlayer.Core;
using BraroNo.Models;
using BraroNo.Views;
using BraroNo.Helpers;
using BraroNo.DependencyServices;
using storyplayer;

namespace BraroNo
{
	public class App : Application
	{
		public Foundation Foundation;

		private readonly Task<Foundation> _initFoundationTask;

		[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
		public App(Foundation fd, Action<Foundation> initFd = null)
		{
			// Registers the resolver only once per process, so a second App instance reuses the
			// first container.
			if (!Resolver.IsSet)
			{
				var container = new SimpleContainer();
				container.Register<XLabs.Platform.Device.IDevice>(t => DependencyService.Get<IDevice>().GetDevice());
				Resolver.SetResolver(container.GetResolver());
			}

			Foundation = fd;

			// Runs off the UI thread; page building below continues at once and
			// MainPageOnAppearing awaits the result.
			_initFoundationTask = Task.Run(delegate
			{
				initFd?.Invoke(fd);

				fd.UserFeedbackAgent.InitApp("YOUR_LEANCLOUD_APP_ID", "YOUR_LEANCLOUD_APP_KEY");
				NetDataStream.Init(fd.DataCacheManager);

				// Session, player and RPC notify handlers are created only when no player exists
				// yet, so a reused Foundation keeps its own and handlers are not attached twice.
				if (fd.StoryPlayer == null)
				{

					fd.Session = new Session(fd);
					fd.Session.Init();
					fd.StoryPlayer = new Models.StoryPlayer(fd);
					InitRpcNotifyEventHandler();
				}

				if (fd.AppUpdateClient.Platform == "android")
				{
					var ver = fd.AppUpdateClient.VersionName.Split('.');
					// Android needs version 1.1 or higher: "1.0.5" gives false, "1.1.0" and "2.0"
					// give true; the iPhone branch below needs 1.2.
					if (Convert.ToInt32(ver[0]) > 1 || (Convert.ToInt32(ver[0]) == 1 && Convert.ToInt32(ver[1]) >= 1))
					{
						fd.StoryPlayer.IsEnableInitiative = true;
					}
					else
					{
						fd.StoryPlayer.IsEnableInitiative = false;
					}
				}
				else if(fd.AppUpdateClient.Platform == "iphone")
				{
					var ver = fd.AppUpdateClient.VersionName.Split('.');
					if (Convert.ToInt32(ver[0]) > 1 || (Convert.ToInt32(ver[0]) == 1 && Convert.ToInt32(ver[1]) >= 2))
					{
						fd.StoryPlayer.IsEnableInitiative = true;
					}
					else
					{
						fd.StoryPlayer.IsEnableInitiative = false;
					}
				}

				// With no story loaded, the saved channel is selected as current.
				if (fd.StoryPlayer.CurrentStoryInfo == null)
				{
					fd.SetChannel();
				}
				return fd;
			});

			Current.Resources = BaseResource.ResourceDict;

			Page mainPage;

			// On Android the tabbed page sits inside a NavigationPage with its bar hidden and
			// Appearing is hooked on the NavigationPage; elsewhere it is hooked on MainView.
			if (Device.RuntimePlatform == "Android")
			{
				var tabbedHomePage = new TabbedHomePage(fd);
				mainPage = new NavigationPage(tabbedHomePage);
				NavigationPage.SetHasNavigationBar(tabbedHomePage, false);
				mainPage.Appearing += MainPageOnAppearing;
			}
			else
			{
				Page mainView = new MainView(fd);
				mainView.Appearing += MainPageOnAppearing;

				mainPage = new NavigationPage(mainView)
				{
					BarBackgroundColor = Color.FromHex("#35dadb"),
					BarTextColor = Color.White
				};
			}

			// The guide wraps the real main page, so the Appearing hook stays attached to it.
			if (Guide.ShouldShow())
			{
				// 显示引导页面
				MainPage = new Guide(mainPage);
				return;
			}

			MainPage = mainPage;
		}

		private void InitRpcNotifyEventHandler()
		{
			Foundation.RpcClient.RpcNotifyEventHandler += Foundation.NotifyActonManager.RpcNotifyEventHandler;
			Foundation.NotifyActonManager.NewsUpdate += async (s, e) =>
			{
				if (NotifyActionManager.IsNewsValid())
				{
					await Foundation.PullNews();
					Foundation.PushNewsNotification();
				}
			};
		}

		/// <summary>
		/// True when more than one page is on the stack or MainPage is not a NavigationPage: with a
		/// Guide the comparison is null, "&lt;= 1" is false, so DoBack is true.
		/// </summary>
		public bool DoBack => !((MainPage as NavigationPage)?.Navigation.NavigationStack.Count <= 1);

		private async void MainPageOnAppearing(object sender, EventArgs eventArgs)
		{
			var init = true;
			Exception ex = null;

			var page = (Page) sender;
			// Unsubscribed at once so the startup work runs only on the first appearance.
			page.Appearing -= MainPageOnAppearing;

			var fd = await _initFoundationTask;

			// The loading indicator is shown only if session init is still running.
			if (!fd.Session.InitTask.IsCompleted)
			{
				var loadingView = new AppLoadingView();

				// iOS signals loading through the "AppLoading" message; other platforms push a
				// modal view unless one is already on top.
				if (Device.RuntimePlatform == "iOS")
				{
					Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<object, bool>(this, "AppLoading", true));
				}
				else if (!(page.Navigation.ModalStack.LastOrDefault() is AppLoadingView))
				{
					await page.Navigation.PushModalAsync(loadingView, false);
				} 
				try
				{
					await fd.Session.InitTask;
				}
				catch (Exception e)
				{
					init = false;
					ex = e;
				}
				// Brief pause before the loading state is cleared.
				await Task.Delay(50);
				if (Device.RuntimePlatform == "iOS")
				{
					Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<object, bool>(this, "AppLoading", false));
				}
				else if (page.Navigation.ModalStack.Count > 0 && loadingView == page.Navigation.ModalStack.Last())
				{
					await page.Navigation.PopModalAsync(false);
				}
			}

			// A failed session init is reported to the user, but startup carries on.
			if (!init)
			{
				await page.DisplayAlert("发生异常", ex.Message, "确定");
			}

			// 每次进入游戏都检查一下是否需要去获取未读消息。
			if (NotifyActionManager.IsNewsValid())
			{
				await fd.PullNews();
				fd.PushNewsNotification();
			}

			// Update check and player start run in parallel; only the listed exception types are
			// swallowed.
			await Task.WhenAll(
				Task.Run(async () =>
				{
					try
					{
						var updateHelper = new VersionUpdateHelper(fd.AppUpdateClient);
						await updateHelper.Init();
						fd.NewVersionInfo = updateHelper.NewestVersion;
					}
					catch (AppUpdateException)
					{
						;
					}
					catch (RpcException)
					{
						;
					}
				}),
				Task.Run(async () =>
				{
					try
					{
						// The player starts only when a channel is chosen, auto-playing only if
						// settings and the current network allow.
						if (fd.StoryPlayer.CurrentChannelId != null)
						{
							await fd.StoryPlayer.Init(fd.AutoPlay);
						}
					}
					catch (RpcException)
					{
						;
					}
					catch (OperationCanceledException)
					{
						;
					}
				}));
		}

		/// <summary>
		/// Casts Application.Current, so it holds only while the running application is this App.
		/// </summary>
		public static RpcHelper RpcClient => ((App) Current).Foundation.RpcClient;
	}
}
