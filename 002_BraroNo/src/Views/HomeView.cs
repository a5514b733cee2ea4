/*
 * Builds the app's main shell: a side menu (master) and a detail area whose pages are each wrapped
 * in a NavigationPage and cached per ItemTarget. Picking a menu item reuses the cached page for
 * that target or builds one through HomeViewModel.ItemTargetPageMapping, then shows it and closes
 * the menu. While the view is on screen it listens on MessagingCenter for RPC errors (shown as
 * alerts), for a loading flag (which shows or hides a modal loading overlay) and for version
 * errors (which show a second overlay while a new version downloads). The subscriptions are added
 * in OnAppearing and removed in OnDisappearing, so handlers only run while the view is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Helpers;
using BraroNo.ViewModels;
using storyplayer;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class HomeView : MasterDetailPage
    {
        /// <summary>
        /// Holds the overlay shown for the AppLoading message; it is set to null after it is
        /// popped, so the next show creates a new instance.
        /// </summary>
        private AppLoadingView _loadingView;
        HomeViewModel ViewModel { get { return BindingContext as HomeViewModel; } }
        /// <summary>
        /// Keeps one NavigationPage per target, so a page's own navigation stack survives switching
        /// to another item and back.
        /// </summary>
        readonly Dictionary<ItemTarget, NavigationPage> _pages;

        public HomeView(Foundation fd)
        {
            Fd = fd;
            _pages = new Dictionary<ItemTarget, NavigationPage>();

            // BindingContext must be set first, because the ViewModel property reads it back by
            // casting and would otherwise give null to HomeMasterView.
            BindingContext = new HomeViewModel(fd);
            var masterView = new HomeMasterView(ViewModel);
            Master = masterView;
            var pageView = new NavigationPage(new PlayerView(fd))
            {
                BarBackgroundColor = Color.FromHex("#7dbe35"),
            };
            Detail = pageView;
            // The initial Player page is registered here, so selecting Player later reuses it
            // instead of building a new page.
            _pages.Add(ItemTarget.Player, pageView);
            CurrentItem = ItemTarget.Player;

            masterView.ItemTargetSelectionChange = (ItemTarget itemTaget) =>
            {
                NavigationPage pageView2;
                if (_pages.ContainsKey(itemTaget))
                {
                    pageView2 = _pages[itemTaget];
                }
                else
                {
                    pageView2 = new NavigationPage(HomeViewModel.ItemTargetPageMapping(itemTaget, fd))
                    {
                        BarBackgroundColor = Color.FromHex("#7dbe35"),
                    };
                    _pages.Add(itemTaget, pageView2);
                }

                Detail = pageView2;
                // Closes the side menu once the new detail page is in place.
                IsPresented = false;
                CurrentItem = itemTaget;
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Handlers are added here and removed in OnDisappearing, so a page that appears again
            // does not get a second set of handlers.
            MessagingCenter.Subscribe<BaseViewModel, string>(this, "RpcError", (sender, message) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("发生错误", message, "确定");
                });
            });
            MessagingCenter.Subscribe<object, bool>(this, "AppLoading", (sender, isDisconnected) =>
            {
                if (isDisconnected)//显示loading界面
                {
                    // A true message while the overlay is already the top modal returns early, so
                    // the overlay is not pushed twice.
                    if (_loadingView != null &&
                        Navigation.ModalStack.Count > 0 &&
                        _loadingView == Navigation.ModalStack.Last())
                        return;
                    if (_loadingView == null)
                        _loadingView = new AppLoadingView();

                    Device.BeginInvokeOnMainThread(async () => await Navigation.PushModalAsync(_loadingView,false));

                }
                else
                {
                    // The pop happens only when the overlay is the top modal, so a different modal
                    // page on top is left in place.
                    if (_loadingView != null &&
                        Navigation.ModalStack.Count > 0 &&
                        _loadingView == Navigation.ModalStack.Last())
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopModalAsync(false);
                            _loadingView = null;
                        });
                }
            });

            MessagingCenter.Subscribe<object>(this, "AppVersionError", (sender) =>
            {
                // Anyone sending this message must pass a VersionUpdateHelper as the sender, or
                // this cast throws.
                var updateHelper = (VersionUpdateHelper)sender;
                bool res = true;

                var versionLoadingView = new AppLoadingView();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // This overlay is a separate instance from _loadingView, so the AppLoading
                    // handler never pops it; the end of the download below does.
                    await Navigation.PushModalAsync(versionLoadingView);
                });

                // The download runs off the main thread; the pop and the alert are marshalled back.
                Task.Run(async () =>
                {
                    try
                    {
                        await updateHelper.DownloadNewestVersion();
                    }
                    catch (AppUpdateException _)
                    {
                        // Only AppUpdateException counts as a failed download here and leads to
                        // the warning alert below.
                        res = false;
                    }
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The overlay is popped only while it is still the top modal, so any page
                        // pushed above it stays.
                        if (Navigation.ModalStack.LastOrDefault() == versionLoadingView)
                            await Navigation.PopModalAsync(false);
                    });

                    if (!res)
                    {
                        Action updateAction = async () =>
                        {
                            await DisplayAlert("警告", "下载新版本出错", "确定");
                        };
                        Device.BeginInvokeOnMainThread(updateAction);
                    }

                });
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<BaseViewModel, string>(this, "RpcError");
            MessagingCenter.Unsubscribe<object, bool>(this, "AppLoading");
            MessagingCenter.Unsubscribe<object>(this, "AppVersionError");
        }


        public ItemTarget CurrentItem
        {
            get { return currentItem; }
            set
            {
                // PropertyChanged is raised only when the value really changes.
                if (currentItem == value)
                {
                    return;
                }

                currentItem = value;
                OnPropertyChanged("CurrentItem");
            }
        }



        public Foundation Fd
        {
            get { return fd; }
            private set
            {
                // Foundation is compared by reference, so only a different instance counts as a
                // change.
                if (ReferenceEquals(fd, value))
                {
                    return;
                }

                fd = value;
                OnPropertyChanged("Fd");
            }
        }


        ItemTarget currentItem;

        Foundation fd;
    }
}
