/*
 * Builds a fixed-height colored bar in one of two forms: a bottom tab bar whose five grid cells
 * hold a center button, three page buttons and a search button, or a top action bar with a back
 * button, a centered title and an optional text button on the right. Both constructors call Init
 * first, so bar height and width are known before any child is sized. The page buttons do not
 * navigate themselves; they broadcast the chosen page through MessagingCenter, and subscribers act
 * on it.
 */
using System;
using Xamarin.Forms;

using BraroNo.Helpers;
using BraroNo.Views;
using BraroNo.DependencyServices;

namespace BraroNo.Component
{
    public class ToolBarList : AbsoluteLayout
    {
		/// <summary>
		/// Bar height in dp, scaled from the screen height in Init; every icon is half this tall.
		/// </summary>
		private double _dToolBarHeight;
		private double _dToolBarWidth;

        /// <summary>
        /// Set only by the bottom-bar constructor, and given no command there, so it has no tap
        /// action until one is assigned from outside; null in a top bar.
        /// </summary>
        public RelativeLayoutButton CenterButton;
        /// <summary>
        /// Likewise built only by the bottom-bar constructor with no command; null in a top bar.
        /// </summary>
        public RelativeLayoutButton SearchButton;
        /// <summary>
        /// Set only by the top-bar constructor, as are ItemLabel and ItemButton; all three stay
        /// null in a bottom bar.
        /// </summary>
        public Label TitleLabel;
        public Label ItemLabel;
        public StackLayoutButton ItemButton;

		/// <summary>
		/// Must run before any sizing because it reads the screen through the IDevice dependency
		/// service. Height is 144 parts of 1920, so a 640 dp tall screen gives 144 * 640 / 1920.0 =
		/// 48 dp.
		/// </summary>
		private void Init()
		{
			this.BackgroundColor = Color.FromHex("#35dadb");
			int heightDp = DependencyService.Get<IDevice>().GetHeightDp();
			_dToolBarHeight = 144 * heightDp / 1920.0;
			_dToolBarWidth = DependencyService.Get<IDevice>().GetWidthDp();
		}

        /// <summary>
        /// 下边工具栏
        /// </summary>    
		public ToolBarList(ToolBarPage selectPage)
        {
			Init();
			HorizontalOptions = LayoutOptions.FillAndExpand;
			VerticalOptions = LayoutOptions.Center;
			HeightRequest = _dToolBarHeight;

            // Turns relative weights into star columns, so each column gets its weight's share of
            // the grid width.
            Func<double[], ColumnDefinitionCollection> GenerateColumns = (double[] lens) =>
            {
                var columns = new ColumnDefinitionCollection();
                foreach (var item in lens)
                {
                    columns.Add(new ColumnDefinition() { Width = new GridLength(item, GridUnitType.Star) });
                }
                return columns;
            };
            // The weights 1, 1.8, 1.8, 1.8 and 1 sum to 7.4. On a 360 dp screen, the 348 dp left
            // after the 6 dp side padding splits into about 47 dp for each outer cell and 85 dp
            // for each middle cell.
            var gridAbs = new Grid()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(6.0, 0.0, 6.0, 0.0),
                RowDefinitions =
                {
					new RowDefinition() { Height = new GridLength(_dToolBarHeight) }
                },
                ColumnDefinitions = GenerateColumns(new double[] { 1.0, 1.8, 1.8, 1.8, 1.0 })
            };

            // The plain and dotted center icons share one spot, and exactly one is visible, chosen
            // by whether NewVersionInfo is set.
            var centerImage = new Image()
            {
                Source = ImageSource.FromResource("BraroNo.Images.ToolBar.Center.png"),
				HeightRequest = _dToolBarHeight/2.0,
                IsVisible = !HasNewVersion()
            };

            var centerDotImage = new Image()
            {
                Source = ImageSource.FromResource("BraroNo.Images.ToolBar.CenterDot.png"),
				HeightRequest = _dToolBarHeight/2.0,
                IsVisible = HasNewVersion()
            };
            // Keeps the two icons in step when NewVersionInfo changes later; the visibility change
            // is marshalled to the main thread, where view properties are updated.
            SharedObjects.Foundation.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(SharedObjects.Foundation.NewVersionInfo))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        centerImage.IsVisible = !HasNewVersion();
                        centerDotImage.IsVisible = HasNewVersion();
                    });
                }
            };

            CenterButton = new RelativeLayoutButton
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
			// The icon sits a quarter of the cell width in from the left and is centered
			// vertically: in a 48 dp tall cell, a 24 dp icon gets y = (48 - 24) / 2 = 12.
			CenterButton.Children.Add(
				centerImage, 
				Constraint.RelativeToParent(parent => parent.Width / 4), 
				Constraint.RelativeToParent(parent => (parent.Height - centerImage.HeightRequest) / 2));
			CenterButton.Children.Add(
				centerDotImage, 
				Constraint.RelativeToParent(parent => parent.Width / 4), 
				Constraint.RelativeToParent(parent => (parent.Height - centerDotImage.HeightRequest) / 2));
            gridAbs.Children.Add(CenterButton, 0, 0);

            // Each page button shows its Select image only when it matches selectPage; its command
            // only broadcasts the page.
            var playerButton = new ImageButton()
            {
                Source = ImageSource.FromResource(selectPage == ToolBarPage.PlayerView ? "BraroNo.Images.ToolBar.PlaySelect.png" : "BraroNo.Images.ToolBar.Play.png"),
				Command = new Command(() => SetCurrentPage(ToolBarPage.PlayerView))
            };
            gridAbs.Children.Add(playerButton, 1, 0);

            var storyFmButton = new ImageButton()
            {
                Source = ImageSource.FromResource(selectPage == ToolBarPage.StoryFmView ? "BraroNo.Images.ToolBar.StoryFmSelect.png" : "BraroNo.Images.ToolBar.StoryFm.png"),
				Command = new Command(() => SetCurrentPage(ToolBarPage.StoryFmView))
            };
            gridAbs.Children.Add(storyFmButton, 2, 0);

            var optionalFmButton = new ImageButton()
            {
                Source = ImageSource.FromResource(selectPage == ToolBarPage.OptionalFmView ? "BraroNo.Images.ToolBar.OptionalFmSelect.png" : "BraroNo.Images.ToolBar.OptionalFm.png"),
				Command = new Command(() => SetCurrentPage(ToolBarPage.OptionalFmView))
            };
            gridAbs.Children.Add(optionalFmButton, 3, 0);

			var searchImage = new Image()
			{
				Source = ImageSource.FromResource("BraroNo.Images.ToolBar.Search.png"),
				HeightRequest = _dToolBarHeight / 2.0,
			};

            SearchButton = new RelativeLayoutButton
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
			SearchButton.Children.Add(
				searchImage, 
				Constraint.RelativeToParent(parent => parent.Width / 4), 
				Constraint.RelativeToParent(parent => (parent.Height - searchImage.HeightRequest) / 2));
            gridAbs.Children.Add(SearchButton, 4, 0);

            // PositionProportional places the grid at the top-left corner (0, 0 as proportions),
            // while width and height stay absolute dp values.
            SetLayoutFlags(gridAbs, AbsoluteLayoutFlags.PositionProportional);
			SetLayoutBounds(gridAbs, new Rectangle(0, 0, _dToolBarWidth, _dToolBarHeight));
            Children.Add(gridAbs);
        }

        /// <summary>
        /// 上边工具栏
        /// </summary>    
		public ToolBarList(string title = "", string itemText = "", System.Action press = null)
        {
			// Uses the same sizing as the bottom bar, but here all children are overlaid in this
			// AbsoluteLayout rather than placed in a grid.
			Init();
			HorizontalOptions = LayoutOptions.FillAndExpand;
			VerticalOptions = LayoutOptions.Center;
			HeightRequest = _dToolBarHeight;

            var backImg = new Image()
            {
                Source = ImageSource.FromResource("BraroNo.Images.ToolBar.Back.png"),
                BackgroundColor = Color.FromHex("#35dadb"),
				HeightRequest = _dToolBarHeight/2.0,
            };

            TitleLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Style = (Style)Application.Current.Resources["ActionBarTitleStyle"]
            };
            if (title != "") //防止给dialogpage用的actionbar来手贱来个""标题
            { 
                TitleLabel.Text = title;
            }

            ItemLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = itemText,
                Style = (Style)Application.Current.Resources["ToolBarTitleStyle"]
            };

            ItemButton = new StackLayoutButton()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Padding = new Thickness(10.0, 0.0),

                Children = { ItemLabel }
            };
            // The text button gets a command only when both text and a callback are supplied;
            // otherwise it is an inert label.
            if ("" != itemText && null != press)
            {
                ItemButton.Command = new Command(press);
            }

            var titleLabelLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { TitleLabel }
            };

            var itemButtonLayout = new StackLayout()
            {
                Padding = new Thickness(0.0, 0.0, 10.0, 0.0),
                Children = { ItemButton }
            };

            // Back pops the current page from this view's Navigation stack.
            var backButton = new RelativeLayoutButton()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(async () => await Navigation.PopAsync())
            };

			// The back icon starts a third of the button width from the left. With bounds of one
			// eighth of the bar width, a 360 dp screen gives a 45 dp button and x = 15.
			backButton.Children.Add(
				backImg, 
				Constraint.RelativeToParent(parent => parent.Width / 3), 
				Constraint.RelativeToParent(parent => (parent.Height - backImg.HeightRequest) / 2));
			
			SetLayoutFlags(backButton, AbsoluteLayoutFlags.PositionProportional);
			SetLayoutBounds(backButton, new Rectangle(0, 0, _dToolBarWidth / 8, _dToolBarHeight));
            Children.Add(backButton);

            // The title and item layouts both span the full bar, so the title centers on the whole
            // bar and EndAndExpand pushes the item button to the right edge. Children added later
            // are drawn above earlier ones, so the item layout is on top.
            SetLayoutFlags(titleLabelLayout, AbsoluteLayoutFlags.PositionProportional);
			SetLayoutBounds(titleLabelLayout, new Rectangle(0, 0, _dToolBarWidth, _dToolBarHeight));
            Children.Add(titleLabelLayout);
                
            SetLayoutFlags(itemButtonLayout, AbsoluteLayoutFlags.PositionProportional);
			SetLayoutBounds(itemButtonLayout, new Rectangle(0, 0, _dToolBarWidth, _dToolBarHeight));
            Children.Add(itemButtonLayout);	
        }
            
        /// <summary>
        /// Sends "CurrentPageChange" with this bar as an object sender, so subscribers must
        /// register with the object and ToolBarPage type arguments to receive it.
        /// </summary>
        public void SetCurrentPage(ToolBarPage selectPage)
        {
                MessagingCenter.Send<object, ToolBarPage>(this, "CurrentPageChange", selectPage);
        }

        /// <summary>
        /// Returns false both when Foundation itself is null and when it has no NewVersionInfo.
        /// </summary>
        internal static bool HasNewVersion() => SharedObjects.Foundation?.NewVersionInfo != null;
    }
}
