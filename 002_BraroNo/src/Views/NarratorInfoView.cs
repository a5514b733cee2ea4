/*
 * Shows one narrator's page: a list whose header displays CurrentNarratorInfo through a
 * NarratorInfoCell and whose rows come from NarratorInfos, with empty, busy and load-failure views
 * bound to IsEmpty, IsBusy and IsLoadFail beneath it. Its data comes from the
 * NarratorInfoViewModel set as BindingContext, and the page calls its SelectMedia,
 * LoadMoreNarratorMedias and LoadNarratorInfo in response to list events. A tapped media row can
 * switch the media, toggle playback on the Foundation's StoryPlayer, or, when the row is not
 * requestable, offer a purchase link. OnAppearing loads the data and installs a callback that asks
 * the user before playing on a mobile network.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.DependencyServices;
using BraroNo.Models;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class NarratorInfoView : BaseView
    {
        readonly ExtendedListView _listView;
        /// <summary>
        /// The selection handler reads StoryPlayer from this Foundation at each tap, so a player
        /// that is set after construction is still found.
        /// </summary>
        readonly Foundation _fd;

        public NarratorInfoViewModel ViewModel
        {
            // This is null when the binding context is missing or has another type, and the
            // handlers below would then throw on their calls to ViewModel.
            get { return BindingContext as NarratorInfoViewModel; }
        }

        public NarratorInfoView(Foundation fd)
        {
            _fd = fd;
            BackgroundColor = Color.White;
            Title = "讲读者信息";

            var scale = (double)Application.Current.Resources["PaddingScaleX"];
            _listView = new ExtendedListView
            {
                HasUnevenRows = true,
                SeparatorColor = Color.FromHex("c2c2c2"),
                ItemTemplateSelector = new MediaTemplateSelector(),
                Padding = new Thickness(40 * scale, 0)
            };
            _listView.SetBinding(ListView.ItemsSourceProperty, "NarratorInfos");
            // Clearing SelectedItem on each tap lets the same row be tapped again. The clear
            // raises ItemSelected with null, which the handler below ignores at its first check.
            _listView.ItemTapped += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };
            _listView.ItemSelected += async (sender, e) =>
              {
                  if (e.SelectedItem == null)
                      return;
                  // A NarratorInfo row returns early and keeps its selection.
                  if (e.SelectedItem is NarratorInfo)
                      return;

                  // Any selected item that is not a PlayQueueInfo, or one whose Requestable is
                  // false, goes to the alert branch instead.
                  var item = _listView.SelectedItem as PlayQueueInfo;
                  if (item != null && item.Requestable)
                  {
                      var player = fd.StoryPlayer;
                      // With no player the tap does nothing and the selection stays set.
                      if (player == null)
                          return;
                      // SequenceEqual compares FileIdent element by element, so two separately
                      // fetched infos for the same file count as the same story.
                      var currentItem = player.CurrentStoryInfo;
                      // No current story or a different file switches the media; only the story
                      // already loaded toggles play and pause.
                      if (currentItem == null || !currentItem.FileIdent.SequenceEqual(item.FileIdent))
                      {
                          // Returning here skips the selection reset at the end of the handler, so
                          // the row stays selected after the media switches.
                          await ViewModel.SelectMedia(item);
                          return;
                      }
                      await player.PlayOrPause();
                  }
                  else
                  {
                      // DisplayAlert yields true for the first button and false for the second.
                      var result = await DisplayAlert("抱歉！此故事目前未完全开放收听权限！", "如果你有会员卡，进入“个人中心”点击“升级权限”，添加卡号就能收听啦！对，你还可以购买卡哚兽故事机给宝贝，精彩故事随时听！", "把卡哚带回家", "迟点再说");
                      if (result)
                      {
                          var taobaoUrl = "http://shop.m.taobao.com/shop/shopIndex.htm?shop_id=000000000";
                          // On Android the link opens through the IDevice dependency service.
                          // Other platforms show it in a WebView pushed inside the app.
                          if (Device.RuntimePlatform == Device.Android)
                          {
                              var device = DependencyService.Get<IDevice>();
                              device.OpenUrl(taobaoUrl);
                          }
                          else
                          {
                              var webView = new WebView
                              {
                                  Source = taobaoUrl
                              };
                              var page = new ContentPage
                              {
                                  Content = webView
                              };
                              await SafePushAsync(page);
                              // The reload runs only after the push has finished.
                              webView.Eval("document.location.reload();");
                          }
                      }
                  }
                  ((ListView)sender).SelectedItem = null;
              };
            // Each appearing row passes the list and its event args to the view model unchanged,
            // and any further loading is decided there.
            _listView.ItemAppearing += async (sender, args) =>
            {
                await ViewModel.LoadMoreNarratorMedias(sender, args);
            };

            var indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            indicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

            var networkFailLayout = new NetworkFailLayout();
            // Retry runs the same load that OnAppearing starts.
            networkFailLayout.RetryCommand = new Command(async () =>
            {
                await ViewModel.LoadNarratorInfo();
            });
            // Enabled state and visibility both follow IsLoadFail, so the retry control takes
            // input only while it is shown.
            networkFailLayout.SetBinding(VisualElement.IsEnabledProperty, "IsLoadFail");
            networkFailLayout.SetBinding(VisualElement.IsVisibleProperty, "IsLoadFail");

            var emptyLabel = new Label
            {
                Text = "还没有故事哦~"
            };
            emptyLabel.SetBinding(VisualElement.IsVisibleProperty, "IsEmpty");

            var barLayout = new StackLayout
            {
                Padding = new Thickness(40 * scale, 0),
                Children =
                {
                    emptyLabel,
                    indicator,
                    networkFailLayout
                },
            };

            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = 
                {
                    _listView,
                    barLayout
                }
            };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The header template and its binding are assigned again on every appearance, and the
            // header cell receives CurrentNarratorInfo as its binding context.
            _listView.HeaderTemplate = new DataTemplate(typeof(NarratorInfoCell));
            _listView.SetBinding(ListView.HeaderProperty, "CurrentNarratorInfo");
            await ViewModel.LoadNarratorInfo().ConfigureAwait(false);

            // The confirmation callback is installed once per view model and is kept across later
            // appearances.
            if (ViewModel != null && ViewModel.NetworkConfirm == null)
            {
                // The callback runs on a pool thread through Task.Run, posts the alert to the main
                // thread, and blocks on the AutoResetEvent until the answer is stored. Set is
                // called only after play is assigned, so the returned Task<bool> carries the
                // user's choice rather than the default of true.
                ViewModel.NetworkConfirm = () => Task.Run(() =>
                  {
                      bool play = true;
                      var uiEvent = new AutoResetEvent(false);

                      Device.BeginInvokeOnMainThread(async () =>
                      {
                          play = await DisplayAlert("温馨提示", "你是土豪么，你确定要在3G/4G网络下播放？", "是", "不是");
                          uiEvent.Set();
                      });
                      uiEvent.WaitOne();
                      return play;
                  });
            }
        }

        private async void HandleItemAppearing(object sender, ItemVisibilityEventArgs args)
        {
            await ViewModel.LoadMoreNarratorMedias(sender, args);
        }

        private async void HandleRetryCommand()
        {
            await ViewModel.LoadNarratorInfo();
        }

        /// <summary>
        /// Rows get MediaListCell only for PlayQueueInfo; any other item gets no template. Every
        /// row gets the same template instance, as Android's list counts each one as a row type.
        /// </summary>
        class MediaTemplateSelector : DataTemplateSelector
        {
            readonly DataTemplate _mediaTemplate = new DataTemplate(typeof(MediaListCell));

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                if (item is PlayQueueInfo)
                {
                    return _mediaTemplate;
                }
                return null;
            }
        }

        class InfoTemplateSelector : DataTemplateSelector
        {
            readonly DataTemplate _infoTemplate = new DataTemplate(typeof(NarratorInfoCell));

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                if (item is NarratorInfo)
                {
                    return _infoTemplate;
                }
                return null;
            }
        }
    }
}
