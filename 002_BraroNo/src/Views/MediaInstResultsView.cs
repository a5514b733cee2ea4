/*
 * Builds a Xamarin.Forms page with a keyword search bar, status indicators and two lists. One list
 * holds suggested search terms and the other holds playable items, with row templates chosen per
 * item. Almost all content and visibility comes from bindings to the page's BindingContext. Each
 * handler casts that context to SearchViewModel, MediaInstResultsViewModel or PlayableViewModel as
 * it needs. Tapping a result row or its more button opens a lazily built slide view modally,
 * stores the item as SelectedItem and then awaits GetProductInfo. OnAppearing and OnDisappearing
 * pair a message subscription, and OnAppearing also installs a network confirmation callback that
 * blocks a worker thread until the user answers a dialog.
 */
using System;
using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Utils;
using BraroNo.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ImageButton = BraroNo.Component.ImageButton;
using Reader = BraroNo.Models.SignInfo;

namespace BraroNo.Views
{
    public class MediaInstResultsView : BaseView
    {
        private BookInfoView _bookInfoView;
        private MediaInstSlideView _mediaInstSlideView;

        /// <summary>
        /// Created on first access, passing this page and whatever BindingContext the page holds at
        /// that moment; the BindingContextChanged handler keeps it in step afterwards.
        /// </summary>
        private MediaInstSlideView MediaInstSlideView => _mediaInstSlideView ?? (_mediaInstSlideView = new MediaInstSlideView(this) { BindingContext = this.BindingContext});

        Foundation _fd;
        public MediaInstResultsView(Foundation fd)
        {
            _fd = fd;
            Animated = true;
            var emptyConverter = new GenericConverter();
            // Both casts unbox the resource values, so the PaddingScaleX and PaddingScaleY entries
            // must hold boxed doubles or construction fails here.
            var paddingScaleX = (double)Application.Current.Resources["PaddingScaleX"];
            var paddingScaleY = (double)Application.Current.Resources["PaddingScaleY"];
            BackgroundColor = Color.White;
            this.SetBinding(Page.TitleProperty, nameof(SearchViewModel.Title));

            // Reading MediaInstSlideView inside this handler also creates the slide view on the
            // first context change if nothing has created it yet.
            BindingContextChanged += (s, e) =>
            {
                MediaInstSlideView.BindingContext = BindingContext;
            };


            var searchEntry = new CustomEntry
            {
                Placeholder = "请输入故事关键字",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasRadius = true
            };

            var searchBtn = new ImageButton
            {
                HorizontalOptions = LayoutOptions.End,
                Source = ImageSource.FromResource("BraroNo.Images.MediaResult.Search.png"),
                HeightRequest = Device.OnPlatform(25, 30, 30),
                WidthRequest = Device.OnPlatform(25, 30, 30)
            };

            var searchLayout = new StackLayout
            {
                Padding = new Thickness(0 * paddingScaleX,45 * paddingScaleY,0 * paddingScaleX,0),
                Spacing = 15,
                HeightRequest = Device.OnPlatform(40, 50, 50),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchEntry, searchBtn }
            };

            searchBtn.SetBinding(Button.CommandProperty, nameof(SearchViewModel.SearchCommand));
            // Binds the command parameter to the entry's text, so SearchCommand receives whatever
            // keyword is typed at the moment of the tap.
            searchBtn.SetBinding(Button.CommandParameterProperty, new Binding( nameof(Entry.Text),source:searchEntry));
            // When Searchable is false the whole search bar is both hidden and disabled, not just
            // greyed out.
            searchLayout.SetBinding(IsEnabledProperty,nameof(SearchViewModel.Searchable));
            searchLayout.SetBinding(IsVisibleProperty, nameof(SearchViewModel.Searchable));


            var searchActivityIndicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            searchActivityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(SearchViewModel.IsBusy));
            searchActivityIndicator.SetBinding(IsEnabledProperty, nameof(SearchViewModel.IsBusy));
            searchActivityIndicator.SetBinding(IsVisibleProperty, nameof(SearchViewModel.IsBusy));


            var searchLoadFailLayout = new NetworkFailLayout
            {
                RetryCommand = new Command(async () =>
                {
                    // Retrying re-runs InitMedia on the view model; the view model's IsLoadFail
                    // flag decides whether this layout stays visible.
                    await (BindingContext as MediaInstResultsViewModel).InitMedia();
                })
            };
            searchLoadFailLayout.SetBinding(IsEnabledProperty, nameof(SearchViewModel.IsLoadFail));
            searchLoadFailLayout.SetBinding(IsVisibleProperty, nameof(SearchViewModel.IsLoadFail));


            var notFoundLabel = new Label
            {
                FontSize = 35,
                TextColor = Color.Gray
            };

            // The converter maps IsBusy true to an empty string and false to the message.
            // Visibility comes separately from IsEmpty, so the "not found" text shows only when
            // the list is empty and no search is running.
            notFoundLabel.SetBinding(Label.TextProperty, new Binding(nameof(SearchViewModel.IsBusy),
                                                                     converter: emptyConverter,
                                                                     converterParameter: new Dictionary<object, object>() { 
                                                                         { true, "" },
                                                                         { false, "没有找到故事哟~" }}
                                                                    ));

            notFoundLabel.SetBinding(IsEnabledProperty, nameof(SearchViewModel.IsEmpty));
            notFoundLabel.SetBinding(IsVisibleProperty, nameof(SearchViewModel.IsEmpty));

            var SearchBeforeLayout = new StackLayout
            {
                Padding=new Thickness(20),
                Children =
                {
                    new Label { FontSize = 24,HorizontalOptions=LayoutOptions.CenterAndExpand,VerticalOptions=LayoutOptions.CenterAndExpand,Text = "热门搜索"}
                }
            };

            // Suggestion list. The "热门搜索" label is its header, and each item is drawn by
            // SearchContentCell.
            var searchContentLayout = new MyListView
            {
                Header = SearchBeforeLayout,
                SeparatorColor = Color.White,
                HeightRequest = 30,
                ItemTemplate = new DataTemplate(typeof(SearchContentCell))
            }; 

            searchContentLayout.SetBinding(ItemsView<Cell>.ItemsSourceProperty, nameof(SearchViewModel.SearchContent));
            searchContentLayout.SetBinding(IsEnabledProperty, nameof(SearchViewModel.IsShowContent));
            searchContentLayout.SetBinding(IsVisibleProperty, nameof(SearchViewModel.IsShowContent));
            // Tapping a suggestion copies its text into the entry and runs the same search as the
            // button. It then clears the list's selection.
            searchContentLayout.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                if (e == null)
                {
                    return;
                }

                // Each suggestion item is turned into the keyword through ToString; a null result
                // leaves the entry's current text in place.
                string contentSearched = e.Item.ToString();
                if (contentSearched != null)
                {
                    searchEntry.Text = contentSearched;
                }

                var searchVm = BindingContext as SearchViewModel;
                if (searchVm != null)
                {
                    // The search is awaited first, so UpdateItemPlayState runs against the new
                    // results.
                    await searchVm.Search(searchEntry.Text);
                    searchVm.UpdateItemPlayState(null);
                }

                var listView = sender as ListView;
                if (listView !=null)
                {
                    // Clearing SelectedItem removes the highlight, so the same suggestion can be
                    // tapped again without showing as selected.
                    listView.SelectedItem = null;
                }
            };

            // The inst and selected-item templates both build an InstItemCell, while the record
            // template builds an InstRecordItemCell. Every template call produces a fresh cell
            // through the factories below.
            var instDataTemplate = new DataTemplate(() =>
            {
                return GetItemCell();
            });

            var recordDataTemplate = new DataTemplate(() =>
            {
                return GetRecordCell();
            });

            var selectedItemDataTemplate = new DataTemplate(() =>
            {
                return GetItemCell();
            });

            // The selector looks templates up by key in Dict. Two of the keys are the names of the
            // item classes that SetItemCell binds against.
            var instListView = new ExtendedListView()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                SeparatorColor = Color.FromHex("c2c2c2"),
                ItemTemplateSelector = new DictDataTemplateSelector()
                {
                    Dict = new ResourceDictionary
                    {
                        {"PlayQueueInfo", instDataTemplate},
                        {"PlayHistoryRecord", recordDataTemplate},
                        {"SelectedItem", selectedItemDataTemplate}
                    }
                },
                Padding = new Thickness(58 * paddingScaleX, 0),
            };
            instListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, nameof(MediaInstResultsViewModel.ShowingItems));
            // Appearance events are forwarded unchanged to the view model's own OnItemAppearing.
            instListView.ItemAppearing += async (object sender, ItemVisibilityEventArgs args) =>
            {
                await OnItemAppearing(sender, args);
            };
            // Reads the list's SelectedItem rather than the tapped item. The selection is cleared
            // only after PushSlideView finishes, which means after product info has loaded or
            // failed.
            instListView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                var lv = sender as ListView;
                PlayQueueInfo pqi = lv.SelectedItem as PlayQueueInfo;
                await PushSlideView(pqi);

                lv.SelectedItem = null;
            };

            // The dictionary inverts IsShowContent, so the results list is visible exactly when
            // the suggestion list is hidden.
            instListView.SetBinding(IsVisibleProperty, new Binding(nameof(SearchViewModel.IsShowContent), converter: emptyConverter, converterParameter: new Dictionary<object, object>
            {
                {true, false },
                {false, true }
            }));

            var viewTitle = new Label
            {
                Style = (Style)Application.Current.Resources["TitleStyle"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            // The dotted path follows SelectedItem and then its ShowTitle, so the text updates
            // when a new item is selected.
            viewTitle.SetBinding(Label.TextProperty, $"{nameof(MediaInstResultsViewModel.SelectedItem)}.{nameof(PlayQueueInfo.ShowTitle)}");

            var layoutTopHorizontal = new StackLayout
            {
                Padding = new Thickness(58 * paddingScaleX, 0),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    searchLayout,
                    searchActivityIndicator,
                    searchLoadFailLayout,
                    notFoundLabel
                }
            };

            // Stacks the status area above the suggestion list and the results list; the bindings
            // above keep only one of the two lists visible.
            var layoutVertical = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    layoutTopHorizontal,
                    searchContentLayout,
                    instListView,
                }
            };
            Content = layoutVertical;
        }

        /// <summary>
        /// Shows the slide view for one item. It first pushes the modal without animation, then
        /// sets SelectedItem, then awaits GetProductInfo.
        /// </summary>
        private async Task PushSlideView(PlayQueueInfo pqi)
        {
            // CompareExchange sets _pushing from 0 to 1 atomically. If a first tap has already set
            // it to 1, a second tap gets 1 back and returns, so only one push runs at a time.
            if (Interlocked.CompareExchange(ref _pushing, 1, 0) == 1)
            {
                return;
            }
            try
            {
                await SafePushModalAsync(MediaInstSlideView, false);

                var mediaInstResultsViewModel = BindingContext as MediaInstResultsViewModel;
                mediaInstResultsViewModel.SelectedItem = pqi;


                await mediaInstResultsViewModel.GetProductInfo();
            }
            finally
            {
                // Cleared only once product info has loaded or failed, so taps during the fetch are
                // ignored and a failure does not shut out later taps.
                _pushing = 0;
            }
        }

        Task OnItemAppearing(object sender, ItemVisibilityEventArgs args)
        {
            // Forwards the event to the view model, which must be a MediaInstResultsViewModel for
            // this call to reach it.
            return ((BindingContext as MediaInstResultsViewModel)).OnItemAppearing(sender, args);
        }

        protected override void OnAppearing()
        {
            // The alert body is the string sent with the message; the subscription is tied to this
            // page and removed in OnDisappearing.
            MessagingCenter.Subscribe<PlayableViewModel, string>(this, "Try play story not requestable", async (sender, arg) =>
            {
                await DisplayAlert("抱歉！此故事目前未完全开放收听权限！", arg, "确定");
            });

            var playableViewModel = BindingContext as PlayableViewModel;
            // The callback is installed only when NetworkConfirm is still null, so later
            // appearances keep the first installed callback and the page it captured.
            if (playableViewModel !=null && playableViewModel.NetworkConfirm == null)
            {
                // Task.Run moves the blocking wait onto a pool thread. The dialog itself must run
                // on the main thread, and blocking the main thread while waiting for it would stop
                // the dialog from ever completing.
                playableViewModel.NetworkConfirm = () => Task.Run(() =>
                {
                    bool rt=true;
                    AutoResetEvent uiEvent = new AutoResetEvent(false);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        rt = await DisplayAlert("温馨提示", "你是土豪么，你确定要在3G/4G网络下播放？", "是", "不是");
                        uiEvent.Set();
                    });

                    // Blocks until the main-thread callback sets the event. By then the callback
                    // has already written the user's answer into rt, so it can be returned.
                    uiEvent.WaitOne();
                    return rt;
                });
            }


            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Removing the subscription here means messages sent while the page is hidden raise no
            // alert. Each later OnAppearing subscribes again.
            MessagingCenter.Unsubscribe<PlayableViewModel, string>(this, "Try play story not requestable");

              base.OnDisappearing();
        }

        /// <summary>
        /// Called by the record template, so each history row gets its own cell with the shared
        /// bindings applied.
        /// </summary>
        InstRecordItemCell GetRecordCell()
        {
            var cell = new InstRecordItemCell();
            SetItemCell(cell);
            return cell;
        }

        InstItemCell GetItemCell()
        {
            var cell = new InstItemCell();
            SetItemCell(cell);
            return cell;
        }

        /// <summary>
        /// Most bindings here resolve against the cell's own item. The play button's bindings
        /// instead take the page's BindingContext as it is at the moment the template builds the
        /// cell.
        /// </summary>
        void SetItemCell(BaseInstItemCell cell)
        {
            var converter = new GenericConverter();
            cell.TitleLabel.SetBinding(Label.TextProperty, nameof(PlayQueueInfo.ShowTitle));
            // Requestable items get a teal title and others a grey one. The VIP badge below uses
            // the opposite mapping, so it appears only on items that are not requestable.
            cell.TitleLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(PlayQueueInfo.Requestable), 
                                       converter: converter,
                                       converterParameter: new Dictionary<object, object>()
                                       {
                                           {true, Color.FromHex("35dadb") },
                                           {false, Color.FromHex("5f6265") }
                                       }));
            cell.VipImg.SetBinding(IsVisibleProperty, new Binding(nameof(PlayQueueInfo.Requestable),
                                       converter: new GenericConverter(),
                                       converterParameter: new Dictionary<object, object>()
                                       {
                                           {true, false},
                                           {false, true }
                                       }));
            // The path goes through Narrator to its Sign property, which is why SignInfo is
            // aliased as Reader.
            cell.NarratorLabel.SetBinding(Label.TextProperty, $"{nameof(PlayQueueInfo.Narrator)}.{nameof(Reader.Sign)}",
                                          stringFormat: "讲读者: {0}");
            cell.PlayTimeLabel.SetBinding(Label.TextProperty, nameof(PlayQueueInfo.ShowTimeLen),
                                          stringFormat: " 时长: {0}");

            // History rows (record cells) show the play time in place of the length.
            if (!(cell is InstItemCell))
            {
                // Calling SetBinding again on TextProperty replaces the duration binding made
                // above. For record rows the label therefore shows the play time, formatted as
                // year-month-day hour:minute.
                cell.PlayTimeLabel.SetBinding(Label.TextProperty, nameof(PlayHistoryRecord.Time),
                                              stringFormat: "播放时间: {0:yyyy-MM-dd HH:mm}");

                // IsDateTimeInitedConverter decides visibility from the Time value, so the label
                // can hide for records whose time it rejects.
                cell.PlayTimeLabel.SetBinding(IsVisibleProperty, nameof(PlayHistoryRecord.Time),
                                              converter: new IsDateTimeInitedConverter());
            }

            cell.PlayButton.SetBinding(StackLayoutButton.CommandProperty, new Binding(nameof(MediaInstResultsViewModel.PlayCommand), 
                                             source: BindingContext));
            cell.PlayButton.SetBinding(StackLayoutButton.CommandParameterProperty, new Binding(".", source: cell.BindingContext));
            cell.PlayButton.SetBinding(IsVisibleProperty, new Binding(nameof(SearchViewModel.IsShowPlayButton),
                                       source: BindingContext));
            // The parameter is a tuple: a true/false image dictionary keyed on VipPlay, plus a
            // separate "playing" animation as the second element for GenericConverter to use.
            cell.PlayImage.SetBinding(Image.SourceProperty, new Binding("VipPlay",
                                      converter: converter, converterParameter: Tuple.Create(
                                          new Dictionary<object, object>
                {
                    { true, ImageSource.FromResource("BraroNo.Images.MediaResult.VipPlay.png") },
                    { false, ImageSource.FromResource("BraroNo.Images.Channels.Play.png") }
                },
                (object)ImageSource.FromResource("BraroNo.Images.Channels.Playing.gif"))));

            // The more button goes through the same guarded PushSlideView as a row tap, using the
            // item this cell is bound to when the button is pressed.
            cell.MoreButton.Command = new Command(async () =>
            {
                PlayQueueInfo pqi = cell.BindingContext as PlayQueueInfo;
                await PushSlideView(pqi);
            });
        }

        /// <summary>
        /// Static, so the push guard is shared by every instance of this page and not just the one
        /// that was tapped.
        /// </summary>
        static int _pushing = 0;
    }

    /// <summary>
    /// Row for one suggestion. It binds a centred orange label to the item itself through the "."
    /// path.
    /// </summary>
    class SearchContentCell : ViewCell
    {
        public SearchContentCell()
        {
            //Setup
            var label = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#ed6d46")
            };
            label.SetBinding(Label.TextProperty, ".");


            StackLayout stackLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = { label, }
            };

            View = stackLayout;
        }

        protected override void OnBindingContextChanged()
        {
            // Copies the cell's context onto its layout before the base call, so the label's "."
            // binding resolves against the suggestion item.
            View.BindingContext = BindingContext;
            base.OnBindingContextChanged();
        }
    }
}
