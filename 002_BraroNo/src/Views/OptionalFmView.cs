/*
 * Builds the story-browsing tab page, with a header and a grid each for categories, narrators and
 * dialects, all bound to one OptionalFmViewModel that the constructor creates and ViewModel
 * exposes. Tapping a grid item builds a view model for that item and pushes a lazily created
 * results or narrator page. Header "more" buttons instead reuse this page's own view model: they
 * set More and then push a shared list page. Data comes from ReloadInformations(0), which runs on
 * every OnAppearing and on retry from the failure layout, while IsBusy and IsLoadFail drive the
 * spinner and the failure layout.
 */
using System;
using Xamarin.Forms;
using BraroNo.Models;
using BraroNo.Component;
using StoryPlayer;
using BraroNo.ViewModels;


namespace BraroNo.Views
{
	public class OptionalFmView : BaseView
	{
		/// <summary>
		/// Passed unchanged to every child page and child view model created here.
		/// </summary>
		readonly Foundation _fd;
		/// <summary>
		/// Returns null once BindingContext holds anything other than an OptionalFmViewModel, so
		/// every handler below relies on the constructor's assignment staying in place.
		/// </summary>
		private OptionalFmViewModel ViewModel
		{
			get { return BindingContext as OptionalFmViewModel; }
		}

		private MediaInstResultsView _mediaInstResultsView;
		/// <summary>
		/// Created on first use and then reused; the toolbar search, category taps and dialect taps
		/// all overwrite its BindingContext before pushing it, so it shows whichever view model was
		/// assigned last.
		/// </summary>
		private MediaInstResultsView MediaInstResultsView
		{
			get { return _mediaInstResultsView ?? (_mediaInstResultsView = new MediaInstResultsView(_fd)); }
		}

		private NarratorInfoView _narratorInfoView;
		private NarratorInfoView NarratorInfoView
		{
			get { return _narratorInfoView ?? (_narratorInfoView = new NarratorInfoView(_fd)); }
		}

		private OptionalFmMoreView _moreView;
		/// <summary>
		/// One list page serves both headers, and callers set its Title before each push.
		/// </summary>
		private OptionalFmMoreView MoreView
		{
			get { return _moreView ?? (_moreView = new OptionalFmMoreView(_fd)); }
		}

		public OptionalFmView(Foundation fd)
		{
			_fd = fd;

			Title = "故事分类";
			BackgroundColor = Color.White;
			BindingContext = new OptionalFmViewModel();

			if (Device.Idiom == TargetIdiom.Tablet ||Device.RuntimePlatform == Device.iOS)
			{
				Icon = (FileImageSource)"StoryDemand.png";
			}

			// Placeholder spinner; InitUi, called next, replaces Content with the finished layout
			// before the constructor returns.
			Content = new ActivityIndicator() { IsRunning = true, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
			InitUi();
		}
		void InitUi()
		{
			double scaleX = (double)Application.Current.Resources["PaddingScaleX"];
			double scaleY = (double)Application.Current.Resources["PaddingScaleY"];



			var searchButton = new ToolbarItem("搜索", null, async () =>
			  {
				  var vm = new SearchViewModel(_fd);
				  MediaInstResultsView.BindingContext = vm;
				  await SafePushAsync(MediaInstResultsView);

			  }
			);

			this.ToolbarItems.Add(searchButton);

			//主题分类
			Component.MyRadiusStackLayout label1 = GenTypeLabel("主题分类", async () =>
			{
				// The list page shares this page's view model and shows whatever collection More
				// points at, so More must be set before the push.
				ViewModel.More = ViewModel.StoryCategory;
				OptionalFmMoreView fr = MoreView;
				fr.BindingContext = BindingContext;
				fr.Title = "所有主题";
				await SafePushAsync(fr);
			});

			GridListView listView1 = new GridListView()
			{
				TotalCount = 9,
				Padding = new Thickness(15 * scaleX, 50 * scaleY),
			};

			listView1.SetBinding(GridListView.ItemsSourceProperty, nameof(ViewModel.StoryCategory));
			listView1.ItemTemplate = CategoryRenderer();
			listView1.ItemTapped += async (s, e) =>
			{
				// This hard cast throws InvalidCastException for any item that is not a
				// StoryCategoryTree, whereas the narrator and dialect handlers skip such items.
				var item = (StoryCategoryTree)e.Item;

				var vm = new StoryCategoryViewModel(_fd, item.Title, null);
				MediaInstResultsView.BindingContext = vm;
				await SafePushAsync(MediaInstResultsView);
				// Media loading starts only after the push completes, so the results page appears
				// first and fills in when InitMedia finishes.
				await vm.InitMedia();
			};


			Component.MyRadiusStackLayout label2 = GenTypeLabel("讲读者", async () =>
			{
				ViewModel.More = ViewModel.NewNarrators;
				OptionalFmMoreView moreView = MoreView;
				moreView.BindingContext = BindingContext;
				moreView.Title = "讲读者";
				await SafePushAsync(moreView);
			});
			GridListView listView2 = new GridListView()
			{
				TotalCount = 6,
				Padding = new Thickness(15 * scaleX, 50 * scaleY),

			};
			listView2.SetBinding(GridListView.ItemsSourceProperty, nameof(ViewModel.NewNarrators));
			listView2.ItemTemplate = NarratorRenderer();
			listView2.ItemTapped += async (s, e) =>
			{
				var item = e.Item as UserWithTypeItem;
				if (item == null)
					return;

				NarratorInfoView.BindingContext = new NarratorInfoViewModel(item.UserId, _fd);
				await SafePushAsync(NarratorInfoView);

			};


			//语言选择
			var label3 = GenTypeLabel("语言", null);
			// GenTypeLabel got a null action above, so this header has no more button; this grid
			// also sets no TotalCount, unlike the two above.
			GridListView listView3 = new GridListView()
			{
				Padding = new Thickness(15 * scaleX, 50 * scaleY),
			};

			// This binding uses a string rather than nameof, so renaming DialectsCollection on the
			// view model is not caught at compile time and the grid just stays empty.
			listView3.SetBinding(GridListView.ItemsSourceProperty, "DialectsCollection");
			listView3.ItemTemplate = DialectRenderer();
			listView3.ItemTapped += async (s, e) =>
			{
				var item = e.Item as MediaCountByDialect;
				if (item == null)
					return;

				var vm = new DialectMediaViewModel(_fd, item);
				MediaInstResultsView.BindingContext = vm;

				await SafePushAsync(MediaInstResultsView);
				await vm.InitMedia();
			};


			var mainStackLayout = new StackLayout
			{
				Spacing = 0,
				Children = {
					
					label1,
					listView1,
					label2,
					listView2,
					label3,
					listView3
				}
			};


			var failView = new NetworkFailLayout()
			{
				RetryCommand = new Command(async () =>
				{
					// This is the same call as OnAppearing, so a retry repeats the full initial
					// load.
					await ViewModel.ReloadInformations(0);
				})
			};
			// Both bindings resolve against the inherited page view model, so the layout stays
			// hidden and disabled unless the load failed.
			failView.SetBinding(IsEnabledProperty, "IsLoadFail");
			failView.SetBinding(IsVisibleProperty, "IsLoadFail");

			var activityIndicator = new ActivityIndicator()
			{
				IsRunning = true,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BindingContext = ViewModel,
			};

			activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ViewModel.IsBusy));

			// This toolbar's search builds a fresh results page on each tap instead of reusing
			// MediaInstResultsView, leaving the shared instance's BindingContext untouched.
			ToolBarList = new ToolBarList(ToolBarPage.OptionalFmView)
			{
				CenterButton = {
							Command = new Command(async () => await SafePushAsync(new CenterView(_fd))),
						},
				SearchButton = {
							Command = new Command(async () =>
								{
									var vm = new SearchViewModel(_fd);
									MediaInstResultsView mediaInstResultsView = new MediaInstResultsView(_fd)
									{
										BindingContext = vm,
									};
									await SafePushAsync(mediaInstResultsView);
								}),
						},

			};


			ScrollView scrollView;

			ScrollView view = new ScrollView()
			{
				Padding = new Thickness(40 * scaleX, 69 * scaleY, 40 * scaleX, 0),
				Content = new StackLayout()
				{
					Children = {
						failView,
						mainStackLayout,
						activityIndicator
					}
				}
			};

			scrollView = view;


			StackLayout stackLayout = new StackLayout
			{
				Spacing = 0,
				Children = { scrollView }
			};
			Content = stackLayout;
			// The custom toolbar is inserted above the scroll view only on Android, but
			// HadAddToolBarList is set on every platform.
			if (Device.RuntimePlatform == Device.Android)
				stackLayout.Children.Insert(0, ToolBarList);
			HadAddToolBarList = true;
		}
		/// <summary>
		/// Template for items exposing Image and Title; the binding's string format appends a fixed
		/// suffix to the bound title.
		/// </summary>
		public static Xamarin.Forms.DataTemplate CompetitionRenderer()
		{
			return new Xamarin.Forms.DataTemplate(() =>
			{
				var image = new Image
				{
					WidthRequest = 90,
					HeightRequest = 90
				};
				image.SetBinding(Image.SourceProperty, "Image");

				var titleLabel = new Label
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Start,
					TextColor = Color.FromHex("5f6265"),
					FontSize = 18
				};
				titleLabel.SetBinding(Label.TextProperty, "Title", stringFormat: "{0}推荐");

				StackLayout layout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Start,
					Children = {
						new CacheImageWrapped(image),
						titleLabel
					}
				};

				return layout;
			});
		}
		static DataTemplate CategoryRenderer()
		{
			return new DataTemplate(() =>
			{
				// Scale factors are read each time the template creates a cell, so each cover is
				// 290 by 290 scaled units; at a ContentScaleX of 0.9, for example, it is 261 wide.
				var scaleX = Convert.ToDouble(Application.Current.Resources["ContentScaleX"]);
				var scaleY = Convert.ToDouble(Application.Current.Resources["ContentScaleY"]);

				var image = new CacheImage
				{
					HeightRequest = 290 * scaleY,
					WidthRequest = 290 * scaleX,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill
				};
				image.SetBinding(CacheImage.ImageInfoProperty, "CoverImage");

				var titleLabel = new Label
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Start,
					Style = (Style)Application.Current.Resources["BodyTextStyle"]
				};
				titleLabel.SetBinding(Label.TextProperty, "Title");

				StackLayout layout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					Spacing = 0,
					Children = {
						new CacheImageWrapped(image),
						titleLabel
					}
				};

				return layout;
			});
		}

		static DataTemplate NarratorRenderer()
		{
			return new DataTemplate(() =>
			{
				var scaleX = Convert.ToDouble(Application.Current.Resources["ContentScaleX"]);
				var scaleY = Convert.ToDouble(Application.Current.Resources["ContentScaleY"]);

				// The embedded default picture goes to the constructor, and the bound Icon
				// supplies ImageInfo on top of it.
				var image = new CacheImage(ImageSource.FromResource("BraroNo.Images.DefaultNarrator.png"))
				{
					HeightRequest = 290 * scaleY,
					WidthRequest = 290 * scaleX,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill
				};
				image.SetBinding(CacheImage.ImageInfoProperty, "Icon");

				var nameLabel = new Label
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Start,
					Style = (Style)Application.Current.Resources["BodyTextStyle"]
				};
				nameLabel.SetBinding(Label.TextProperty, "DisplayName");

				StackLayout layout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.Start,
					Spacing = 0,
					Children = {
						new CacheImageWrapped(image),
						nameLabel
					}
				};

				return layout;
			});
		}

		static DataTemplate DialectRenderer()
		{
			return new DataTemplate(() =>
			{
				// Unlike the other grid templates, this one uses a plain Image, not a CacheImage
				// wrapped in CacheImageWrapped, bound directly to the item's Image.
				var image = new Image()
				{
					HeightRequest = 290 * (double)Application.Current.Resources["ContentScaleY"],
					WidthRequest = 290 * (double)Application.Current.Resources["ContentScaleX"],
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill
				};
				image.SetBinding(Image.SourceProperty, "Image");

				var titleLabel = new Label
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					Style = (Style)Application.Current.Resources["BodyTextStyle"]
				};
				titleLabel.SetBinding(Label.TextProperty, "Title");

				var layout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.Start,
					Padding = new Thickness(0),
					Spacing = 0,
					Children = {
						image,
						titleLabel
					}
				};

				return layout;
			});
		}
		/// <summary>
		/// Because this is async void, an exception from ReloadInformations is not returned to any
		/// caller. The reload reruns every time the page becomes visible, including on return from
		/// pushed pages.
		/// </summary>
		protected override async void OnAppearing()
		{
            base.OnAppearing();
			await ViewModel.ReloadInformations(0).ConfigureAwait(false);
		}
		/// <summary>
		/// Builds a horizontal pill-shaped header whose Radius is half its HeightRequest: at a
		/// ContentScaleY of 1 the height is 82 and the radius 41, so both ends are fully rounded. A
		/// right-aligned button that runs more_action is added only when more_action is non-null.
		/// </summary>
		Component.MyRadiusStackLayout GenTypeLabel(string title, Action more_action = null)
		{
			var scalex = (double)Application.Current.Resources["ContentScaleX"];
			var stackLayout = new MyRadiusStackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(40 * scalex, 0, 38 * scalex, 0),
				HeightRequest = 82 * (double)Application.Current.Resources["ContentScaleY"],
				Radius = (float)(41 * (double)Application.Current.Resources["ContentScaleY"]),
				Style = (Style)Application.Current.Resources["MainColorBackground"],
				Children = {
					new Label
					{
						Text=title,
						HorizontalOptions=LayoutOptions.FillAndExpand,
						VerticalOptions=LayoutOptions.Center,
						Style = (Style)Application.Current.Resources["InvertTitleStyle"]
					},
			}
			};
			if (more_action != null)
			{
				// Device.OnPlatform takes the iOS, Android and Windows Phone values in that order,
				// so only iOS gets the leading spaces.
				var moreLabel = new CustomButton
				{
					Text = Device.OnPlatform("  更多>", "更多>", "更多>"),
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Center,
					Style = (Style)Application.Current.Resources["InvertSmallTextBtnStyle"],
					HeightRequest = stackLayout.HeightRequest,
					Command = new Command(more_action),
					Padding = new Thickness(0, 0, 0, 0),
					HorizontalAlignment = TextAlignment.End,
				};
				stackLayout.Children.Add(moreLabel);
			}

			return stackLayout;
		}
	}
}
