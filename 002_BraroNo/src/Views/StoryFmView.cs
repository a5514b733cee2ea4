/*
 * Builds a page that lists radio channels and starts playing a channel when its row is chosen. The
 * view model holds the channel list and the busy and load-failure flags that the list,
 * pull-to-refresh and retry layout bind to, and the page reloads channels each time it appears. A
 * notification from the foundation's action manager restarts the most recent channel. The toolbar
 * pushes either a center page or a search results page, and ChannelListCell lays out each row as
 * cover image, title with abstract, and a play-state icon.
 */
using Xamarin.Forms;

using BraroNo.ViewModels;
using BraroNo.Component;
using BraroNo.Models;

using BraroNo.Utils;
using StoryPlayer;
using XLabs.Ioc;
using System.Collections.Generic;
using System;




namespace BraroNo.Views
{
	public class StoryFmView : BaseView
	{
		/// <summary>
		/// Cast with as, so it is null if BindingContext holds anything other than a
		/// StoryFmViewModel; every handler below dereferences it.
		/// </summary>
		StoryFmViewModel ViewModel => BindingContext as StoryFmViewModel;

		public StoryFmView(Foundation fd)
		{
			Title = "电台频道";
			BackgroundColor = Color.White;

			// Set before the bindings below, which read ChannelInfos, RefreshCommand, IsBusy and
			// IsLoadFail from this view model.
			BindingContext = new StoryFmViewModel(fd);

			if (Device.RuntimePlatform == Device.iOS)
			{
				Icon = "StoryFM.png";
			}

			// RowHeight adds twice the 114 content unit scaled by ContentScaleY to twice the 60
			// padding unit scaled by PaddingScaleY, matching the cell's top and bottom padding;
			// with both scales at 0.5 that is 114 + 60 = 174.
			var channelListView = new MyListView
			{
				ItemTemplate = new DataTemplate(typeof(ChannelListCell)),
				IsPullToRefreshEnabled = true,
				RowHeight = Convert.ToInt32(114 * 2 * (double)Application.Current.Resources["ContentScaleY"] + 60 * 2 * (double)Application.Current.Resources["PaddingScaleY"]),
				SeparatorColor=Color.FromHex("#c2c2c2"),
				HorizontalOptions=LayoutOptions.Center,
				Padding= new Thickness(55 * (double)Application.Current.Resources["PaddingScaleX"], 0)
			};
			channelListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "ChannelInfos");
			channelListView.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
			// The refresh spinner follows IsBusy, so it stops only when the view model clears that
			// flag.
			channelListView.SetBinding(ListView.IsRefreshingProperty, "IsBusy");
			// Clearing the selection on tap lets a second tap on the same row raise ItemSelected
			// again.
			channelListView.ItemTapped += (sender, e) =>{
				var listview = sender as ListView;
				listview.SelectedItem = null; 
			};
			channelListView.ItemSelected += async (sender, e) =>
			{
		
				// Setting SelectedItem to null below raises ItemSelected again with a null item,
				// and this return keeps that second event from starting playback.
				if (e.SelectedItem == null)
					return;

				// Selection is cleared only after StartFm completes, so the row stays selected
				// while playback starts.
				await ViewModel.StartFm(channelListView.SelectedItem as ChannelInfo);

				var listview = sender as ListView;
				listview.SelectedItem = null; 
			};

			//接收通知
			fd.NotifyActonManager.StoryFmUpdateHandler += async (s, e) =>
			{
                // Each update notification restarts playback with ChannelInfo.RecentlyChannel
                // rather than any item from the list.
                await ViewModel.StartFm(ChannelInfo.RecentlyChannel);         
			};
			var networkFailLayout = new NetworkFailLayout
			{
				RetryCommand = new Command(async () =>
				{
					await ViewModel.ReloadChannelInfos();
				})
				                           		};
			// IsLoadFail drives both visibility and enabled state, so the retry layout shows and
			// accepts taps only after a failed load.
			networkFailLayout.SetBinding(IsEnabledProperty,"IsLoadFail");
			networkFailLayout.SetBinding(IsVisibleProperty,"IsLoadFail");
			// The failure layout sits above the list in the stack, so when visible it pushes the
			// list down.
			var layout = new StackLayout {VerticalOptions=LayoutOptions.FillAndExpand,Children = {
					networkFailLayout, channelListView
				}};
			ToolBarList = new ToolBarList(ToolBarPage.StoryFmView)
			{
				CenterButton = {
					Command = new Command (async () => {
						await SafePushAsync (new CenterView (fd));
					})
				},
				SearchButton = {
					Command = new Command(async () => {
						// A new SearchViewModel is created on every press, so each search page
						// starts from fresh state.
						var vm=new SearchViewModel(fd);
						var mediaInstResultsView=new MediaInstResultsView(fd){BindingContext=vm};
						await SafePushAsync (mediaInstResultsView);
					})
				}
			};
			var mainLayout= new StackLayout();
		    // The toolbar goes into the content only on Android, yet HadAddToolBarList is set to
		    // true on every platform.
		    if (Device.RuntimePlatform == Device.Android)
		    {
                mainLayout.Children.Add(ToolBarList);
		    }
            mainLayout.Children.Add(layout);
            Content=mainLayout;
			HadAddToolBarList = true;
		}

		/// <summary>
		/// async void override: the base call runs first, then channels reload on every appearance.
		/// Nothing follows the ConfigureAwait(false) await, so no code resumes off the UI thread.
		/// </summary>
		protected async override void OnAppearing()
		{
			base.OnAppearing ();
            await ViewModel.ReloadChannelInfos().ConfigureAwait(false);
		}
	}

	public class ChannelListCell : ViewCell
	{
		public ChannelListCell()
		{
			// Columns of 263, 542 and 165 units scaled by ContentScaleX hold the image, the text
			// and the state icon. The rows are fixed at 82 and 146 (228 total), and the image and
			// icon span both.
			var layout = new Grid
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions=LayoutOptions.FillAndExpand,
				Padding=new Thickness(Device.OnPlatform<double>(15,55*(double)Application.Current.Resources["PaddingScaleX"],0),60 * (double)Application.Current.Resources["PaddingScaleY"],Device.OnPlatform<double>(55 * (double)Application.Current.Resources["PaddingScaleX"],0,0),60 * (double)Application.Current.Resources["PaddingScaleY"]),
                ColumnDefinitions=
				{
					new ColumnDefinition
					{
						Width=new GridLength(263 * (double)Application.Current.Resources["ContentScaleX"],GridUnitType.Absolute)
					},
					new ColumnDefinition
					{
						Width=new GridLength(542 * (double)Application.Current.Resources["ContentScaleX"],GridUnitType.Absolute)
					},
					new ColumnDefinition
					{
						Width=new GridLength(165 * (double)Application.Current.Resources["ContentScaleX"],GridUnitType.Absolute)
					}
				},
				RowDefinitions=
				{
					new RowDefinition
					{
						Height=new GridLength(82,GridUnitType.Absolute)
					},
					new RowDefinition
					{
						Height=new GridLength(146,GridUnitType.Absolute)
					}
				},
				ColumnSpacing=0,
				RowSpacing=0
			};
			CacheImage ci=new CacheImage(ImageSource.FromResource("BraroNo.Images.Channels.DefaultImage.png")){UpdateToDefault=false};
			ci.SetBinding(CacheImage.ImageInfoProperty,"CoverImg");
			CacheImageWrapped img=new CacheImageWrapped(ci)
			{HorizontalOptions=LayoutOptions.FillAndExpand,VerticalOptions=LayoutOptions.FillAndExpand,
			Padding= new Thickness(0,0,35 * (double)Application.Current.Resources["ContentScaleX"],0)};
			// Spans column 0 and rows 0 through 1, since the right and bottom arguments are
			// exclusive.
			layout.Children.Add(img, 0, 1, 0, 2);
			var titleLabel = new Label {Style=Application.Current.Resources["TitleStyle"] as Style};
			titleLabel.SetBinding(Label.TextProperty, "Title");
			layout.Children.Add(titleLabel,1,2,0,1);

			var intrLabel = new Label {Style=Application.Current.Resources["SmallTextStyle"] as Style,VerticalOptions=LayoutOptions.Center};
			intrLabel.SetBinding(Label.TextProperty, "Abstract");
			layout.Children.Add(intrLabel,1,2,1,2);
			//显示播放状态
			var stateImage = new Image
			{
				WidthRequest=95 * (double)Application.Current.Resources["ContentScaleX"],
				HorizontalOptions=LayoutOptions.End
			};
			// GenericConverter looks up the IsCurrentItem value in this dictionary: true gives the
			// animated playing image, false the play icon.
			stateImage.SetBinding(Image.SourceProperty,
				new Binding("IsCurrentItem", converter: new GenericConverter(),
				converterParameter: new Dictionary<object, object>() {
					{ true, ImageSource.FromResource("BraroNo.Images.Channels.Playing.gif") },
					{ false, ImageSource.FromResource("BraroNo.Images.Channels.Play.png") },
		
				})
			);
			layout.Children.Add(stateImage,2,3,0,2);

			View = layout;
		}
	}
}
