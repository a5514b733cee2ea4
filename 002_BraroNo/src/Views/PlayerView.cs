/*
 * Builds the now-playing screen: a single-column grid of six fixed-height rows holds the story
 * title, channel name, a tappable cover, four navigation buttons, a progress readout and the
 * playback controls. All of it is bound to a PlayerViewModel that the constructor creates and sets
 * as BindingContext. Buttons either forward to the view model or push secondary pages, three of
 * which are built lazily once and rebound to a fresh view model on each push. The grid sits over a
 * full-size background image in an AbsoluteLayout. When the page appears, it installs a callback
 * once that the view model can await to ask whether to play on a mobile network.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Utils;
using Xamarin.Forms;
using ImageButton = BraroNo.Component.ImageButton;

namespace BraroNo.Views
{
	public class PlayerView : BaseView
	{
		/// <summary>
		/// Backing fields for the lazily built pages below; each stays null until its first use.
		/// </summary>
		private NarratorInfoView _narratorInfoView;
		private ExpandView _expandView;
		private BookInfoView _bookInfoView;

		private readonly Foundation _fd;
		private PlayerViewModel ViewModel => BindingContext as PlayerViewModel;
		/// <summary>
		/// Each page is built on first access and then reused, so every push shows the same
		/// instance with a BindingContext set just before it.
		/// </summary>
		private NarratorInfoView NarratorInfoView => _narratorInfoView ?? (_narratorInfoView = new NarratorInfoView(_fd));
		private ExpandView ExpandView => _expandView ?? (_expandView = new ExpandView());
		private BookInfoView BookInfoView => _bookInfoView ?? (_bookInfoView = new BookInfoView(_fd));

		public PlayerView(Foundation fd)
		{
			_fd = fd;

			var vm = new PlayerViewModel(fd);
			var timespanConvert = new TimeSpanConverter();
			var titleConvert = new TitleConverter();
			var genericConvert = new GenericConverter();
			// Scale factors are read from application resources, and the cast fails if a key is
			// missing or not a double. x and y scale button sizes, while px and py scale padding
			// and spacing.
			var x = (double)Application.Current.Resources["ContentScaleX"];
			var y = (double)Application.Current.Resources["ContentScaleY"];
			var px = (double)Application.Current.Resources["PaddingScaleX"];
			var py = (double)Application.Current.Resources["PaddingScaleY"];
			if (Device.RuntimePlatform == Device.iOS)
			{
				Icon = "Player.png";
			}
			BindingContext = vm;
			Title = "正在播放";
			BackgroundColor = Color.White;

			// Turns a list of heights into rows of absolute height, one row per entry.
			Func<double[], RowDefinitionCollection> buildRows = lens =>
			{
				var rc = new RowDefinitionCollection();
				foreach (var item in lens)
					rc.Add(new RowDefinition { Height = new GridLength(item, GridUnitType.Absolute) });
				return rc;
			};

			// Row heights are not multiplied by the scale factors. Device.OnPlatform takes iOS,
			// Android, then Windows Phone values, so iOS gets 170, 275 and 420 for the first,
			// fourth and sixth rows, where the other platforms get 140, 245 and 279. Rows 0 to 5
			// hold the title, channel, cover, four-button row, time readout and operation bar.
			Grid contents = new Grid
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				RowDefinitions = buildRows(new[] { Device.OnPlatform(170.0,140,140), 98, 826, Device.OnPlatform(275, 245, 245), 174, Device.OnPlatform(420, 279, 279) }),
				ColumnDefinitions = new ColumnDefinitionCollection
					{
						new ColumnDefinition{ Width =  new GridLength(1, GridUnitType.Star)}
					}
			};

			var titleLabel = new Label { Style = (Style)Application.Current.Resources["TitleStyle"], HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.EndAndExpand };
			titleLabel.SetBinding(Label.TextProperty, new Binding("StoryPlayer.CurrentStoryInfo.ShowTitle", converter: titleConvert));
			contents.Children.Add(titleLabel, 0, 0);

			var channelLabel = new Label { Style = (Style)Application.Current.Resources["InvertSmallTextStyle"], HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
			channelLabel.SetBinding(Label.TextProperty, new Binding("StoryPlayer.CurrentChannelInfo.Title", stringFormat: "{0}【电台】"));
			contents.Children.Add(channelLabel, 0, 1);

			// The image shows an embedded default cover until the CoverImg binding supplies image
			// info.
			CacheImage coverImg = new CacheImage(ImageSource.FromResource("BraroNo.Images.Player.DefaultCoverImg.png"));
			coverImg.SetBinding(CacheImage.ImageInfoProperty, new Binding("CoverImg"));

			var productSynopsisLabel = new Label { Style = (Style)Application.Current.Resources["InvertSmallTextStyle"], VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
			productSynopsisLabel.SetBinding(Label.TextProperty, new Binding("StoryPlayer.CurrentStoryInfo.ShowSynopsis"));

			var convertImage = new ContenViewButton
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(237 * px, 103 * py),
				Content = coverImg
			};

			// Tapping the cover swaps the content between the cover image and the synopsis label.
			// Both controls stay alive, so their bindings keep updating while hidden. Any other
			// content type is left unchanged.
			convertImage.Clicked += (sender, args) =>
			{
				var btn = sender as ContenViewButton;
				if (btn == null) return;

				if (btn.Content is Label) btn.Content = coverImg;
				else if (btn.Content is CacheImage) btn.Content = productSynopsisLabel;
			};

			contents.Children.Add(convertImage, 0, 2);

			var storyBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.Story.png"),
				Command = new Command(async () =>
				{
					// Does nothing when no story is loaded; the same guard appears in the other
					// story-based commands.
					if (ViewModel.StoryPlayer.CurrentStoryInfo == null) return;

					var item = ViewModel.StoryPlayer.CurrentStoryInfo;
					var vm = new BookInfoViewModel(_fd, item);

					BookInfoView.BindingContext = vm;

					// The page is pushed before GetInfos is awaited, so it appears first and fills
					// in once the details arrive.
					await SafePushAsync(BookInfoView);
					await vm.GetInfos();

				}),
				HeightRequest = Device.OnPlatform(120, 133, 133) * y,
				WidthRequest = Device.OnPlatform(120, 133, 133) * x
			};

			var playerBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.Speaker.png"),
				Command = new Command(async () =>
				{
					if (ViewModel.StoryPlayer.CurrentStoryInfo == null) return;

					var item = ViewModel.StoryPlayer.CurrentStoryInfo;
					// Convert.ToInt32 throws when the narrator's UserId is not a valid number or
					// is out of Int32 range.
					var userId = item.Narrator.UserId;

					NarratorInfoView.BindingContext = new NarratorInfoViewModel(Convert.ToInt32(userId), _fd);

					await SafePushAsync(NarratorInfoView);

				}),
				HeightRequest = Device.OnPlatform(120, 133, 133) * y,
				WidthRequest = Device.OnPlatform(120, 133, 133) * x
			};


			var detailBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.Expend.png"),
				Command = new Command(async () =>
				{
					if (ViewModel.StoryPlayer.CurrentStoryInfo == null) return;

					var mediaInstId = ViewModel.StoryPlayer.CurrentStoryInfo.MediaId;
					var vm = new ExpandViewModel(_fd, mediaInstId);

					ExpandView.BindingContext = vm;
					// Loading the content and pushing the page run concurrently, and the command
					// finishes only when both have completed.
					await Task.WhenAll(vm.LoadContent(), SafePushAsync(ExpandView));

				})
			};
			detailBtn.HeightRequest = Device.OnPlatform(120, 133, 133) * y;
			detailBtn.WidthRequest = Device.OnPlatform(120, 133, 133) * x;

			var timeStopBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.TimeToStop.png"),
				Command = new Command(async ()=> {
					// Unlike the three lazy pages, a new TimerView is created on every tap.
					await SafePushAsync(new TimerView(_fd));
				})
			};
			timeStopBtn.HeightRequest = Device.OnPlatform(120, 133, 133) * y;
			timeStopBtn.WidthRequest = Device.OnPlatform(120, 133, 133) * x;

			var page2 = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Spacing = 53 * px,
				Children =
					{
						storyBtn, playerBtn, detailBtn, timeStopBtn
					}
			};

			contents.Children.Add(page2, 0, 3);

			var progressBar = new ProgressBar
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Progress = 0
			};
			// Progress follows CurrentPercent, and ProgressBar expects values from 0 to 1, so a
			// value of 0.5 fills half the bar.
			progressBar.SetBinding(ProgressBar.ProgressProperty, new Binding("StoryPlayer.CurrentPercent"));

			var currentTime = new Label
			{
				Style = (Style)Application.Current.Resources["InvertSmallTextStyle"],
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			// The converter gives m:ss. For example, 125 seconds shows as 2:05 and 65 minutes as
			// 65:00: minutes above 59 are not rolled into hours.
			currentTime.SetBinding(Label.TextProperty, new Binding("StoryPlayer.CurrentStoryItem.CurrentPosition", converter: timespanConvert));

			var duration = new Label
			{
				Style = (Style)Application.Current.Resources["InvertSmallTextStyle"],
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			// The total length goes through the same converter as the current position.
			duration.SetBinding(Label.TextProperty, new Binding("StoryPlayer.CurrentStoryInfo.SecLen", converter: timespanConvert));

			var time = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(105 * x, 0, 105 * x, 0),
				Spacing = 0,
				Children =
							{
								progressBar,
								new StackLayout()
								{
									Orientation =StackOrientation.Horizontal,
									VerticalOptions =LayoutOptions.Center,
									HorizontalOptions = LayoutOptions.FillAndExpand,
									Children = {currentTime,duration}
								}
							}
			};
			contents.Children.Add(time, 0, 4);

			var playBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.PlayBtn.png"),
				HeightRequest = 187 * y,
				WidthRequest = 187 * x,
				Command = new Command(async () =>
				{
					await ViewModel.PlayOrPause();
				})
			};
			// The converter parameter pairs a map from PlayState.Playing to the pause image with
			// the play image as the other entry, so the button offers pause while playing.
			playBtn.SetBinding(ImageButton.SourceProperty, new Binding("StoryPlayer.CurrentStoryItem.PlayState", converter: new GenericConverter(),
				converterParameter: Tuple.Create(new Dictionary<Object, Object>() { { StoryPlayer.Core.PlayState.Playing, ImageSource.FromResource("BraroNo.Images.Player.PauseBtn.png") } },
				(Object)ImageSource.FromResource("BraroNo.Images.Player.PlayBtn.png"))));

			var likeBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.LikeBtn.png"),
				HeightRequest = 90 * y,
				WidthRequest = 90 * x,
				Command = new Command(async () =>
				{
					if (ViewModel.StoryPlayer.CurrentStoryInfo == null) return;
					await BookMarkSwitcher.Switch(ViewModel, ViewModel.StoryPlayer.CurrentStoryInfo);
				})
			};
			// The converter parameter maps Bookmarked values of true and false to the liked and
			// unliked images and pairs them with a loading image as the other entry. The command
			// toggles the bookmark through BookMarkSwitcher only when a story is loaded.
			likeBtn.SetBinding(ImageButton.SourceProperty,
				new Binding("StoryPlayer.CurrentStoryInfo.Bookmarked", converter: genericConvert, converterParameter:
				Tuple.Create(new Dictionary<Object, Object>() { { true, ImageSource.FromResource("BraroNo.Images.Player.LikedBtn.png") }, { false, ImageSource.FromResource("BraroNo.Images.Player.LikeBtn.png") } }, (Object)ImageSource.FromResource("BraroNo.Images.Player.Loading.png"))));

			var notLikeBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.DisLikeBtn.png"),
				HeightRequest = 90 * y,
				WidthRequest = 90 * x,
				Command = new Command(async () =>
				{
					await ViewModel.AddToBlackList();
				})
			};


			var nextBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.NextBtn.png"),
				HeightRequest = 111 * y,
				WidthRequest = 111 * x,
				Command = new Command(() =>
				{
					ViewModel.Next();
				})
			};

			var prevBtn = new ImageButton
			{
				Source = ImageSource.FromResource("BraroNo.Images.Player.PreBtnDisable.png"),
				HeightRequest = 111 * y,
				WidthRequest = 111 * x,
				Command = new Command(() =>
				{
					ViewModel.Previous();
				})
			};
			// Only SourceType.ContentDown is paired with the active previous image, and other
			// sources keep the disabled look. The command still calls Previous whatever the
			// source.
			prevBtn.SetBinding(ImageButton.SourceProperty, new Binding("StoryPlayer.SrcType", converter: new GenericConverter(),
				converterParameter: Tuple.Create(new Dictionary<Object, Object>() { { StoryDecrypt.SourceType.ContentDown, ImageSource.FromResource("BraroNo.Images.Player.PreBtn.png") } },
				(Object)ImageSource.FromResource("BraroNo.Images.Player.PreBtnDisable.png"))));

			var bottomFeat = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children =
							{
								prevBtn,
								playBtn,
								nextBtn
							},
				Spacing = 62 * px
			};

			// The dislike button, the previous/play/next group and the like button are laid out
			// left to right, centred in the last row.
			var operationBar = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Children =
							{
								notLikeBtn,bottomFeat,likeBtn
							},
				Spacing = 78 * px,
				Padding = new Thickness(0, 0, 0, Device.OnPlatform(55 * x, 0, 0))
			};
			// On iOS the bar fills its row instead of sitting at the top; together with the 55 * x
			// bottom padding given only on iOS, this keeps the controls above the bottom edge.
			if (Device.RuntimePlatform == Device.iOS)
			{
				operationBar.VerticalOptions = LayoutOptions.FillAndExpand;
			}

			contents.Children.Add(operationBar, 0, 5);

			var img = new Image() { Source = ImageSource.FromResource("BraroNo.Images.Player.Background.jpg"), Aspect = Aspect.Fill };
			var absoluteLay = new AbsoluteLayout();


			// Proportional bounds stretch the background over the whole layout, and the grid stack
			// added later is drawn on top of it.
			absoluteLay.Children.Add(img, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
			
			this.Content = absoluteLay;

			ToolBarList = new ToolBarList(ToolBarPage.PlayerView);
			// Each center or search tap pushes a newly built page, and the search page gets a new
			// SearchViewModel each time.
			ToolBarList.CenterButton.Command = new Command(async () => await SafePushAsync(new CenterView(fd)));
			ToolBarList.SearchButton.Command = new Command(async () =>
			{
				var _vm = new SearchViewModel(fd);
				var _view = new MediaInstResultsView(fd) { BindingContext = _vm };

				await SafePushAsync(_view);
			});

			var stakLayout = new StackLayout();
			// The toolbar goes into the page layout only on Android; on other platforms it is
			// created and wired but not added here.
			if (Device.RuntimePlatform == Device.Android)
			{
				stakLayout.Children.Add(ToolBarList);
			}

			stakLayout.Children.Add(contents);
			absoluteLay.Children.Add(stakLayout, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
			this.Content = absoluteLay;

			HadAddToolBarList = true;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			ViewModel.IsInNextCmdProcess = false;
			// The callback is installed only when none is set, so returning to the page keeps the
			// first one.
			if (ViewModel != null && ViewModel.NetworkConfirm == null)
				ViewModel.NetworkConfirm = async () =>
				{
					// The wait runs on a pool thread because the alert needs the main thread.
					// Calling WaitOne on the main thread would keep the alert from ever showing
					// and hang the app.
					return await Task.Run(() =>
					{
						// Defaults to true, so when the current network already allows playback
						// the alert is skipped and playback goes ahead.
						bool play = true;
						var uiEvent = new AutoResetEvent(false);
						Device.BeginInvokeOnMainThread(async () =>
						{
							if (!_fd.CanPlayInCurrentNetwork)
								play = await DisplayAlert("温馨提示", "你是土豪么，你确定要在3G/4G网络下播放？", "是", "不是");
							// Set after the alert returns, releasing the WaitOne below with the
							// user's answer stored in play.
							uiEvent.Set();
						});
						uiEvent.WaitOne();
						return play;
					});
				};
		}
	}
}
