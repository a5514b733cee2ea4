/*
 * Lays out a settings row as a three-column grid: a bound icon, a title with trailing text beside
 * it, and a more-arrow whose visibility binds to HasMore. All sizes scale by the ContentScaleX and
 * ContentScaleY application resources. The bindings use the property names Icon, Title, Text,
 * TextColor and HasMore, which SettingItem provides.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class SettingItemCell : ViewCell
	{
		public SettingItemCell()
		{
			var contentWidthScale = (double)Application.Current.Resources["ContentScaleX"];
			var contentHeightScale = (double)Application.Current.Resources["ContentScaleY"];

			// Padding, columns and images scale with ContentScaleX/Y: the three columns of 170, 766
			// and 84 units and the side padding of 30 fill the 1080 reference width. At a scale of
			// 0.5 the side padding is 15.
			var grid = new Grid{
				Padding = new Thickness(30 * contentWidthScale, 0),
				ColumnDefinitions = new ColumnDefinitionCollection{
					new ColumnDefinition{ Width = new GridLength(170 * contentWidthScale, GridUnitType.Absolute) },
					new ColumnDefinition{ Width = new GridLength(766 * contentWidthScale, GridUnitType.Absolute) },
					new ColumnDefinition{ Width = new GridLength(84 * contentWidthScale, GridUnitType.Absolute) }
				},
				ColumnSpacing = 0
			};

			// The icon is a 90-unit square at reference size, so with scales of 0.5 and 0.4 it
			// becomes 45 wide by 36 high.
			var icon = new Image {
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 90 * contentHeightScale,
				WidthRequest = 90 * contentWidthScale,
			};
			icon.SetBinding(Image.SourceProperty, "Icon");
			grid.Children.Add(icon, 0, 0);

			var h1 = new Label {
				Style = (Style)Application.Current.Resources["BodyTextStyle"],
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			h1.SetBinding(Label.TextProperty, "Title");

			var h2 = new Label {
				Style = (Style)Application.Current.Resources["SmallTextStyle"],
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			// Binding the colour as well as the text lets each item tint its own trailing value.
			h2.SetBinding(Label.TextProperty, "Text");
			h2.SetBinding(Label.TextColorProperty, "TextColor");

			// Title and trailing text share the middle column in one horizontal stack, where h1
			// expands and pushes h2 toward the right.
			grid.Children.Add(new StackLayout { 
				Orientation = StackOrientation.Horizontal,
				Children = {h1, h2}
			}, 1, 0);

			var hasMore = new Image {
				Source = ImageSource.FromResource("BraroNo.Images.Center.More.png"),
				HeightRequest = 42 * contentHeightScale,
				WidthRequest = 25 * contentWidthScale,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
			};
			// When HasMore is false the arrow hides, but column 2 keeps its fixed 84-unit width,
			// so the rows still line up.
			hasMore.SetBinding(Image.IsVisibleProperty, "HasMore");

			grid.Children.Add(hasMore, 2, 0);

			View = grid;
		}


		/// <summary>
		/// Hands the cell's context to the grid before the base handler runs, so the bindings set
		/// above resolve against the new item.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			View.BindingContext = BindingContext;
			base.OnBindingContextChanged();
		}
	}
}
