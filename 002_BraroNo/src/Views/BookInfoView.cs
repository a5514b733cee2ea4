/*
 * Builds a scrolling story-information page bound to a BookInfoViewModel: a book-details block,
 * the story abstract, a list of sibling stories and a list of suggested stories. The view model's
 * flags (HaveBookInfo, NeedShowSiblings, NeedShowSuggest, IsBusy) show or hide each block. When a
 * requestable story in either list is chosen, a different story goes to the view model's
 * SelectMedia with a source tag, and the story the shared Foundation's StoryPlayer already has
 * loaded toggles play and pause instead. Other items bring up a purchase prompt. OnAppearing gives
 * the view model a NetworkConfirm callback that asks the user on the UI thread before playing
 * while CanPlayInCurrentNetwork is false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.DependencyServices;
using BraroNo.Models;
using BraroNo.Utils;
using BraroNo.ViewModels;
using Xamarin.Forms;
using StoryPlayer = BraroNo.Models.StoryPlayer;

namespace BraroNo.Views
{
	public class BookInfoView:BaseView
	{
		/// <summary>
		/// Shared Foundation that supplies the StoryPlayer used by both list handlers and the
		/// CanPlayInCurrentNetwork flag read by the network prompt.
		/// </summary>
		private readonly Foundation _fd;

	    /// <summary>
	    /// Yields null while BindingContext is unset or holds another type, which is why
	    /// OnAppearing checks it before installing the callback.
	    /// </summary>
	    public BookInfoViewModel ViewModel => BindingContext as BookInfoViewModel; 

		public BookInfoView(Foundation fd)
		{
            _fd = fd;
			BackgroundColor = Color.White;
			Title = "故事信息";

            // Page-local label styles, read back by key through the Resources indexer; a key that
            // does not match exactly makes that lookup throw KeyNotFoundException.
            Resources = new ResourceDictionary
            {
                {
                    "ProductTitleLabelStyle", new Style(typeof(Label))
                    {
                        Setters =
                        {
                            new Setter { Property = Label.TextColorProperty, Value = Color.FromHex(SColorHex.Title)},
                            new Setter { Property = Label.FontSizeProperty, Value = 32}
                        }
                    }
                },
                {
                    "FileTitleLabelStyle", new Style(typeof(Label))
                    {
                        Setters =
                        {
                            new Setter { Property = Label.TextColorProperty, Value = Color.FromHex(SColorHex.Title)},
                            new Setter { Property = Label.FontSizeProperty, Value = 22}
                        }
                    }
                },
                {
                    "AbstractLabelStyle", new Style(typeof(Label))
                    {
                        Setters =
                        {
                            new Setter { Property = Label.TextColorProperty, Value = Color.FromHex(SColorHex.LableText)},
                            new Setter { Property = Label.FontSizeProperty, Value = 18}
                        }
                    }
                }
            };
            // The application resources must hold these values as boxed doubles, because unboxing
            // a value stored as another numeric type, such as int, throws InvalidCastException.
            var scaleX = (double) Application.Current.Resources["PaddingScaleX"];
			var scaleY = (double) Application.Current.Resources["PaddingScaleY"];

		    var pqTitle = CreateBoundNormalLabel("PlayQueueInfo.ProductTitle", (Style) Resources["ProductTitleLabelStyle"]);

		    var blkTitle = CreateRadiusLabelTitle("书籍信息");
		    var labelNameAuthor = new StackLayout
		    {
		        Orientation = StackOrientation.Horizontal
		    };
		    var labelBookName = new CustomLabel
		    {
		        TextColor = Color.Green,
		        FontSize = 18
		    };

			// The dotted path walks MediaProductInfo, then MainBookInfo, then Title on the binding
			// context, so the label refreshes when the view model raises change notifications
			// along that chain.
			labelBookName.SetBinding(Label.TextProperty, "MediaProductInfo.MainBookInfo.Title");

            // Each row is a gray static caption followed by a label bound to the given path, built
            // by CreateBindedGrayLabelStack.
            var lblAuthor = CreateBindedGrayLabelStack("作者:", "MediaProductInfo.MainBookInfo.AuthorsString");
            var lblPublisher = CreateBindedGrayLabelStack("出版社:", "MediaProductInfo.MainBookInfo.Publisher");
            var lblTranslator = CreateBindedGrayLabelStack("译者:", "MediaProductInfo.MainBookInfo.TranslatorsString");
		    var lblPubDay = CreateBindedGrayLabelStack("出版日期", "MediaProductInfo.MainBookInfo.PubDay");
            var lblPageCount = CreateBindedGrayLabelStack("页数:", "MediaProductInfo.MainBookInfo.PageCount");
            var lblIsbn = CreateBindedGrayLabelStack("ISBN:", "MediaProductInfo.MainBookInfo.Isbn");

		    labelNameAuthor.Children.Add(new StackLayout
		    {
		        Orientation = StackOrientation.Vertical,
		        Children =
		        {
		            labelBookName,
		            lblAuthor,
		            lblPublisher,
                    lblTranslator,
                    lblPubDay,
                    lblPageCount,
                    lblIsbn
                }
		    });

		    var bookInfoBlocker = new StackLayout
		    {
		        Orientation = StackOrientation.Vertical,
		        Children =
		        {
		            blkTitle,
		            labelNameAuthor
		        }
		    };
		    // The title bar and the details are hidden and disabled together whenever HaveBookInfo
		    // is false.
		    bookInfoBlocker.SetBinding(IsVisibleProperty, "HaveBookInfo");
		    bookInfoBlocker.SetBinding(IsEnabledProperty, "HaveBookInfo");

		    var absTitle = CreateRadiusLabelTitle("故事简介");

		    var fileTitle = new Label {Style = (Style) Application.Current.Resources["TitleStyle"]};
		    fileTitle.SetBinding(Label.TextProperty, "PlayQueueInfo.FileTitle");
		    var abstractText = new Label {Style = (Style) Application.Current.Resources["BodyTextStyle"]};
		    abstractText.SetBinding(Label.TextProperty, "Abstract");

			// Device.OnPlatform takes its values in the order iOS, Android, WinPhone, so the side
			// padding is 20 on iOS and 10 elsewhere. The spacing scales with PaddingScaleY: for
			// example, a scale of 0.5 gives 25.
			var stackAbstract = new StackLayout
			{
				Padding = new Thickness(Device.OnPlatform(20, 10, 10), 0),
				Spacing = 50 * scaleY,
				Children = { fileTitle, abstractText }
			};

            // The factory builds a new BookMediaListCell for every row the list realises.
            var siblingListTapplate = new DataTemplate(() => new BookMediaListCell());

		    var siblingsTitle = CreateRadiusLabelTitle("相关故事");
		    // The row height is fixed at 120, and the list height comes from SiblingsListHightReq
		    // in the view model rather than from the list itself, so the list sits inside the
		    // outer ScrollView without scrolling on its own.
		    var siblingList = new MyListView
		    {
		        ItemTemplate = siblingListTapplate,
                RowHeight = 120,
                SeparatorColor = Color.FromHex("c2c2c2"),
                HideVerticalScroll = true,

            };
		    siblingList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "ShowSiblingInsts");
		    siblingList.SetBinding(HeightRequestProperty, "SiblingsListHightReq");
		    // Clearing the selection after a tap lets the same row raise ItemSelected again the
		    // next time it is tapped.
		    siblingList.ItemTapped += (sender, e) => { ((ListView) sender).SelectedItem = null; };
		    siblingList.ItemSelected += async (sender, e) =>
		    {
		        // Setting SelectedItem to null raises ItemSelected again with a null item, and
		        // this guard ends that second pass.
		        if (e.SelectedItem == null) return;

		        // An item that is not a PlayQueueInfo becomes null here, so `selected?.Requestable
		        // == true` is false and it goes to the purchase prompt.
		        var selected = e.SelectedItem as PlayQueueInfo;

		        if (selected?.Requestable == true)
		        {
                    var sp = _fd.StoryPlayer;
                    // With no player, nothing happens here. The selection is still cleared by the
                    // ItemTapped handler.
                    if (sp == null) return;

                    var currentStory = sp.CurrentStoryInfo;

                    // Identifiers are compared by content. A different story, or any story while
                    // none is loaded, is handed to the view model; the story already loaded toggles
                    // play and pause instead.
                    if (currentStory == null || !selected.FileIdent.SequenceEqual(currentStory.FileIdent))
                    {
                        // The "sibling" tag tells the view model which list the choice came from.
                        // The return skips the reset at the end, leaving that to ItemTapped.
                        await ViewModel.SelectMedia(selected, "sibling");
                        return;
                    }
                    else
                        await sp.PlayOrPause();
		        }
		        else
		        {
		            // Reached for items that are not requestable and for items that are not
		            // PlayQueueInfo.
		            await AlertAndBuy();
		        }
				((ListView) sender).SelectedItem = null;
			};

			var stackSiblings = new StackLayout
		    {
		        Children =
		        {
		            siblingsTitle
		        },
		        Padding = new Thickness(Device.OnPlatform(10, 0, 0), 0)
		    };

            // The title stack and the list are separate children of the outer layout, so both must
            // be bound to the same flag to appear and disappear together.
            stackSiblings.SetBinding(IsVisibleProperty, "NeedShowSiblings");
            stackSiblings.SetBinding(IsEnabledProperty, "NeedShowSiblings");

            siblingList.SetBinding(IsVisibleProperty, "NeedShowSiblings");
		    siblingList.SetBinding(IsEnabledProperty, "NeedShowSiblings");

            // This list is set up like the sibling list, but its height comes from
            // SuggestListHightReq and its items come from ShowSuggestInsts.
            var suggestListTapplate = new DataTemplate(() => new BookMediaListCell());

            var suggestsTitle = CreateRadiusLabelTitle("推荐故事");
            var suggestList = new MyListView
            {
                RowHeight = 120,
                SeparatorColor = Color.FromHex("c2c2c2"),
                ItemTemplate = suggestListTapplate,
                HideVerticalScroll = true
            };
            suggestList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "ShowSuggestInsts");
            suggestList.SetBinding(HeightRequestProperty, "SuggestListHightReq");
            suggestList.ItemTapped += (sender, e) => { ((ListView)sender).SelectedItem = null; };
            
            suggestList.ItemSelected += async (sender, e) =>
		    {
		        if (e.SelectedItem == null) return;

		        var selected = e.SelectedItem as PlayQueueInfo;

                if (selected?.Requestable == true)
                {
                    var sp = _fd.StoryPlayer;
                    if (sp == null) return;

                    var currentStory = sp.CurrentStoryInfo;

                    // Same story toggles playback; any other story, or any while none is loaded, is
                    // selected through the view model.
                    if (currentStory == null || !selected.FileIdent.SequenceEqual(currentStory.FileIdent))
                    {
                        // The "suggest" tag marks a choice made from the recommendation list.
                        await ViewModel.SelectMedia(selected, "suggest");
                        return;
                    }
                    else
                        await sp.PlayOrPause();
                }
                else
                {
                    await AlertAndBuy();
                }

                ((ListView) sender).SelectedItem = null;
		    };

			var stackSuggests = new StackLayout
		    {
		        Children =
		        {
		            suggestsTitle
		        },
		        Padding = new Thickness(Device.OnPlatform(10, 0, 0), 0)
		    };

            // The title block and the suggestion list show together, as the siblings' do.
            stackSuggests.SetBinding(IsVisibleProperty, "NeedShowSuggest");
            stackSuggests.SetBinding(IsEnabledProperty, "NeedShowSuggest");
            suggestList.SetBinding(IsVisibleProperty, "NeedShowSuggest");
            suggestList.SetBinding(IsEnabledProperty, "NeedShowSuggest");

            var busy = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};

			// The indicator spins and takes space in the layout only while IsBusy is true.
			busy.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
			busy.SetBinding(IsVisibleProperty, "IsBusy");

			// The horizontal padding is 40 × PaddingScaleX on Android only (for example, a scale
			// of 1.5 gives 60) and 0 on iOS and WinPhone. The inner stack starts 65 ×
			// PaddingScaleY below the top.
			var scrl = new ScrollView
			{
				Padding = new Thickness(Device.OnPlatform(0, 40, 0) * scaleX, 0, Device.OnPlatform(0, 40, 0) * scaleX, 0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = ScrollOrientation.Vertical,
				Content = new StackLayout
				{
				    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(0, 65 * scaleY, 0, 0),
					Spacing = 60 * scaleY,
					Children = {
                        bookInfoBlocker,
                        stackAbstract,
                        stackSiblings,
                        siblingList,
                        stackSuggests,
                        suggestList,
                        busy
					}
				}
			};
		    Content = scrl;
		}
		#region Event Handlers

        protected override void OnAppearing()
        {
            // A callback is installed only when the view model has none, so later appearances keep
            // the one already set.
            if (ViewModel != null && ViewModel.NetworkConfirm == null)
            {
                // The callback runs on a pool thread so that WaitOne blocks that thread rather
                // than the UI thread. The alert itself has to be posted to the main thread.
                ViewModel.NetworkConfirm = () => Task.Run(() =>
                {
                    // Defaults to true, so playback goes ahead without a dialog when the current
                    // network allows it.
                    var play = true;
                    var uiEvent = new AutoResetEvent(false);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (!_fd.CanPlayInCurrentNetwork)
                            play = await DisplayAlert("温馨提示", "你是土豪么，你确定要在3G/4G网络下播放？", "是", "不是");

                        // Set runs in both branches after any answer is stored, releasing the
                        // waiting worker. The worker reads play only after WaitOne returns.
                        uiEvent.Set();
                    });

                    uiEvent.WaitOne();
                    return play;
                });
            }

            base.OnAppearing();
        }

        /// <summary>
        /// Shows the restricted-access dialog. If the user takes the accept button, it opens the
        /// shop page.
        /// </summary>
        private async Task AlertAndBuy()
	    {
	        var gotoBuy = await DisplayAlert("抱歉！此故事目前未完全开放收听权限！", "如果你有会员卡，进入“个人中心”点击“升级权限”，添加卡号就能收听啦！对，你还可以购买卡哚兽故事机给宝贝，精彩故事随时听！", "把卡哚带回家", "迟点再说");
	        if (gotoBuy)
	        {
	            var bUrl = "http://shop.example/shop/shopIndex.htm?shop_id=0";
                // On Android, the platform IDevice service opens the address. Other platforms push
                // a page holding a WebView.
                if (Device.RuntimePlatform == "Android")
                {
                    DependencyService.Get<IDevice>().OpenUrl(bUrl);
                }
                else
                {
	                var webView = new WebView {Source = bUrl};
	                var page = new ContentPage {Content = webView};
	                await SafePushAsync(page);
	                // The reload script runs only after the push has completed, against the page
	                // the WebView has loaded.
	                webView.Eval("document.location.reload();");
	            }
	        }
	    }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Creates T with the given style and a single binding. A null style leaves the element's
        /// default appearance.
        /// </summary>
        private static T CreateBoundElement<T>(BindableProperty bind, string bindPath, Style style = null) where T : VisualElement, new()
        {
            var result = new T {Style = style};
            result.SetBinding(bind, bindPath);
            return result;
        }

        /// <summary>
        /// Uses the Content scale factors rather than the Padding ones. The radius is half the
        /// height (for example, 41 against 82 at a scale of 1), so the bar's ends are fully
        /// rounded.
        /// </summary>
        private MyRadiusStackLayout CreateRadiusLabelTitle(string title)
		{
			var scaleX = (double)Application.Current.Resources["ContentScaleX"];
			var scaleY = (double)Application.Current.Resources["ContentScaleY"];

			var result = new MyRadiusStackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(38 * scaleX, 0, 38 * scaleX, 0),
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                HeightRequest = 82 * scaleY,
                Radius = (float)(41 * scaleY),
                Children =
                {
                    new Label
                    {
                        HorizontalOptions = LayoutOptions.Start,
					    VerticalOptions = LayoutOptions.Center,
                        Text = title,
					    Style = (Style)Application.Current.Resources["TitleStyle"],
                        TextColor = Color.White
                    }
                }
			};

		    return result;
		}

        private Label CreateBoundNormalLabel(string bindPath, Style style = null)
        {
            return CreateBoundElement<Label>(Label.TextProperty, bindPath, style);
        }

        /// <summary>
        /// The caption label is gray and unbound. The value label is bound to bindPath and has no
        /// style.
        /// </summary>
        private StackLayout CreateBindedGrayLabelStack(string label, string bindPath)
        {
            var result = new StackLayout { Orientation = StackOrientation.Horizontal };

            result.Children.Add(new Label {Text = label, TextColor = Color.Gray});

            result.Children.Add(CreateBoundNormalLabel(bindPath));

            return result;
        }
		#endregion

        private BookInfoView _bookInfoView;

        private BookInfoView NextBookInfoView => _bookInfoView ?? (_bookInfoView = new BookInfoView(_fd));
    }
}
