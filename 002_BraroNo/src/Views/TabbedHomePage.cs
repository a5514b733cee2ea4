using BraroNo.Helpers;
using BraroNo.ViewModels;
using storyplayer;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System;
using BraroNo.Models;
namespace BraroNo.Views
{
    /// <summary>
    /// Tab host for the player and story channels; it also turns app-wide messages into alerts, a
    /// blocking loading overlay and the version download.
    /// </summary>
    public class TabbedHomePage : TabbedPage
    {
        private AppLoadingView _loadingView;
        private Foundation _fd;
        public Foundation Fd
        {
            get { return _fd; }
            private set
            {
                if (Equals(_fd, value)) return;
                _fd = value;
                OnPropertyChanged(nameof(Fd));
            }
        }

        public TabbedHomePage(Foundation fd)
        {
            Fd = fd;
            // Added once for the page (not on each appearance, which would check and offer the
            // update once per appearance so far).
            Fd.NotifyActonManager.VersionUpdateHandler += async (s, e) =>
            {
                var updateViewModel = new AppUpdateViewModel(Fd) { Navigation = this.Navigation };
                await updateViewModel.GetNewVersion();
            };
            Children.Add(new PlayerView(fd));
            // The two channel tabs are added later on the main thread (not beside the page's own
            // set-up there), so only the player tab is certain to exist when the constructor returns.
            var task = Device.InvokeOnMainThreadAsync(() => {
                Children.Add(new StoryFmView(fd));
                Children.Add(new OptionalFmView(fd));
            });
        }

        public void SetCurrentPage(int id)
        {
            CurrentPage = Children[id];
        }
        /// <summary>
        /// Static, so the tab walk below runs once per process, not once per page instance.
        /// </summary>
        static bool _firstTime = true;
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Every handler subscribed here is removed in OnDisappearing, except RpcError and AppLoading:
            // the pages pushed over this one and its own loading overlay hide it, and their errors and
            // the end of loading must still reach it.
            MessagingCenter.Unsubscribe<BaseViewModel, string>(this, "RpcError");
            MessagingCenter.Subscribe<BaseViewModel, string>(this, "RpcError", (sender, message) =>
            {
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert("发生错误", message, "确定"));
            });
            MessagingCenter.Unsubscribe<object, bool>(this, "AppLoading");
            MessagingCenter.Subscribe<object, bool>(this, "AppLoading", (sender, isDisconnected) =>
            {
                if (isDisconnected)
                {
                    //显示AppLoading
                    if (_loadingView != null && Navigation.ModalStack.Count > 0 && _loadingView == Navigation.ModalStack.Last()) return;
                    _loadingView = _loadingView ?? new AppLoadingView();
                    Device.BeginInvokeOnMainThread(async () =>
                    {
						// Checked again on the main thread because another push may have run
						// between queueing and running; no overlay goes over another one (App's at start).
						if (!Navigation.ModalStack.Contains(_loadingView) && !(Navigation.ModalStack.LastOrDefault() is AppLoadingView))
						{
							await Navigation.PushModalAsync(_loadingView, false);
						}
					});
                }
                else
                {
                    //移除AppLoading
                    // Checked on the main thread, after the push that a disconnect queued there.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (_loadingView != null && Navigation.ModalStack.Count > 0 && _loadingView == Navigation.ModalStack.Last())
                        {
                            await Navigation.PopModalAsync(false);
                            // Cleared after the pop so the next disconnect builds a fresh overlay.
                            _loadingView = null;
                        }
                    });
                }
            });
            MessagingCenter.Subscribe<object>(this, "AppVersionError", sender => {
                // The sender is expected to be a VersionUpdateHelper; any other sender throws an
                // InvalidCastException here.
                var updateHelper = (VersionUpdateHelper)sender;
                bool res = true;

                // This overlay is a separate instance from _loadingView; it is popped once the
                // download ends, before the alert of a failure.
                var versionLoadingView = new AppLoadingView();
                Device.BeginInvokeOnMainThread(async () => await this.Navigation.PushModalAsync(versionLoadingView));
                var task = Task.Run(async () => {
                    if (res)
                    {
                        var hasException = false;
                        try
                        {
                            await updateHelper.DownloadNewestVersion();
                        }
                        catch (AppUpdateException)
                        {
                            hasException = true;
                        }
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (Navigation.ModalStack.LastOrDefault() == versionLoadingView)
                                await Navigation.PopModalAsync(false);
                        });
                        if (hasException)
                        {
							Device.BeginInvokeOnMainThread(async () => await DisplayAlert("警告", "下载新版本出错", "确定"));
						}
                    }
                });
            });
            MessagingCenter.Subscribe<object, ToolBarPage>(this, "CurrentPageChange", (sender, page) =>
            {
                // The ToolBarPage value is used as the tab index, so its values must stay within
                // the range of Children.
                SetCurrentPage((int)page);
            });

            if (_firstTime)
            {
                _firstTime = false;
                // Selecting every tab from last to first creates each page once and leaves the
                // first tab selected.
                for (int i = Children.Count - 1; i >= 0; i--)
                {
                    CurrentPage = Children[i];
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<object>(this, "AppVersionError");
            MessagingCenter.Unsubscribe<object, ToolBarPage>(this, "CurrentPageChange");
        }
    }
}
