/*
 * Runs the app update check. GetNewVersion shows a modal AppUpdateView while a VersionUpdateHelper
 * loads version data. On failure it leaves that modal open with IsLoadFail set. Otherwise it pops
 * the modal and, if a newer version exists, builds a numbered change log and pushes
 * NewVersionInfoView. Navigation must be assigned before GetNewVersion, because it is used at
 * once. DownloadApp and InstallApp act through the same helper instance, and the newest version is
 * also stored on the shared Foundation.
 */
using System;
using System.Linq;
using StoryPlayer.Core;
using Xamarin.Forms;
using XLabs.Ioc;
using BraroNo.Helpers;
using BraroNo.Views;
using System.Threading.Tasks;

namespace BraroNo.ViewModels
{
	public class AppUpdateViewModel : BaseViewModel
	{
		readonly Foundation _fd;
		readonly VersionUpdateHelper _helper;

		INavigation navigation;
		public INavigation Navigation
		{
			get
			{
				return navigation;
			}
			set
			{
				if (object.Equals(navigation, value))
				{
					return;
				}
				navigation = value;
				OnPropertyChanged();
			}
		}

		string appChangeLog;
		public string AppChangeLog
		{
			get
			{
				return appChangeLog;
			}
			set
			{
				if (string.Equals(appChangeLog, value, StringComparison.Ordinal))
				{
					return;
				}
				appChangeLog = value;
				OnPropertyChanged();
			}
		}

		bool isLoadFail;
		public bool IsLoadFail
		{
			get
			{
				return isLoadFail;
			}
			set
			{
				if (isLoadFail == value)
				{
					return;
				}
				isLoadFail = value;
				OnPropertyChanged();
			}
		}

		bool hasNewVersion;
		public bool HasNewVersion
		{
			get
			{
				return hasNewVersion;
			}
			set
			{
				if (hasNewVersion == value)
				{
					return;
				}
				hasNewVersion = value;
				OnPropertyChanged();
			}
		}

		bool isLastVersion;
		public bool IsLastVersion
		{
			get
			{
				return isLastVersion;
			}
			set
			{
				if (isLastVersion == value)
				{
					return;
				}
				isLastVersion = value;
				OnPropertyChanged();
			}
		}

		string lastVersionText;
		public string LastVersionText
		{
			get
			{
				return lastVersionText;
			}
			set
			{
				if (string.Equals(lastVersionText, value, StringComparison.Ordinal))
				{
					return;
				}
				lastVersionText = value;
				OnPropertyChanged();
			}
		}

		public AppUpdateViewModel(Foundation fd)
		{
			// The helper wraps the Foundation's AppUpdateClient, so all update calls go through
			// that one client.
			_helper = new VersionUpdateHelper(fd.AppUpdateClient);
			_fd = fd;
		}

		public async Task GetNewVersion()
		{
			IsBusy = true;
			IsLoadFail = false;
			AppUpdateView updateView = new AppUpdateView(this);
			// The view is pushed before loading starts, so it is on screen while IsBusy is true
			// and can show the failure state afterwards.
			await Navigation.PushModalAsync(updateView);
			try
			{
				await _helper.Init();
			}
			catch (RpcException)
			{
				// Returning leaves the modal open, and the finally block still clears IsBusy.
				IsLoadFail = true;
				return;
			}
			catch (storyplayer.AppUpdateException)
			{
				IsLoadFail = true;
				return;
			}
			finally
			{
				IsBusy = false;
			}

			// 加载完成后退出界面

			if (Navigation.ModalStack.Count == 0 || !Navigation.ModalStack.Last().Equals(updateView))
			{
				return;
			}

			HasNewVersion = _helper.HasNewVersion;
			await Navigation.PopModalAsync();


			if (!HasNewVersion)
			{
				return;
			}

			// For example, version "2.1" on channel "beta" gives "2.1-beta".
			LastVersionText = _helper.NewestVersion.Verison + '-' + _helper.NewestVersion.Channel;
			foreach (var version in _helper.VersionInfos)
			{
				// A version "1.2" with changes "a" and "b" appends "\n1.2\n1、a\n2、b\n". Numbering
				// restarts at 1 for each version.
				AppChangeLog += '\n' + version.Verison + '\n';
				var i = 1;
				foreach (var log in version.Changes)
				{
					AppChangeLog += i + "、" + log + '\n';
					i++;
				}
			}


			_fd.NewVersionInfo = _helper.NewestVersion;
			await Navigation.PushModalAsync(new NewVersionInfoView(this));
		}

		/// <summary>
		/// async void, so callers cannot await the download. An AppUpdateException is passed to
		/// SendRpcErrorSig with a message instead of propagating.
		/// </summary>
		public async void DownloadApp()
		{
			try
			{
				await _helper.DownloadNewestVersion();
			}
			catch (storyplayer.AppUpdateException)
			{
				SendRpcErrorSig(this, "下载新版本出错");
			}
		}

		public void InstallApp()
		{
			_helper.InstallNewestVersion();
		}
	}
}
