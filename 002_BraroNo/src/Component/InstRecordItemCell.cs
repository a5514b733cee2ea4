/*
 * Builds the row layout for a record item: the title, narrator and play-time labels stack
 * vertically on the left, and the play and more buttons sit side by side on the right. Both groups
 * go into a white horizontal root that becomes the cell's view.
 */
using BraroNo.Helpers;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class InstRecordItemCell : BaseInstItemCell
	{
		public InstRecordItemCell()
		{
			// The title gets its own horizontal row, which becomes the first entry of the vertical
			// name area.
			var hl = new StackLayout {
				Children = { TitleLabel },
				Orientation = StackOrientation.Horizontal,
			};



			var nameArea = new StackLayout {
				Padding = new Thickness(0, 15, 0, 15),
				Spacing = 0,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = { hl, NarratorLabel, PlayTimeLabel }
			};


			// EndAndExpand pushes the two buttons to the right edge, into the space the name area
			// leaves.
			var nameAndReport = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Spacing = 0,
				Children = { PlayButton, MoreButton }
			};

			// On iOS the root gets 20 units of left padding and 58 units times PaddingScaleX on
			// the right; other platforms get 0. Spacing also scales, so a PaddingScaleX of 0.5
			// gives 30.
			RootView = new StackLayout {
				Padding = new Thickness(Device.OnPlatform(20, 0, 0), 0, Device.OnPlatform(58 * (double)Application.Current.Resources["PaddingScaleX"], 0, 0), 0),
				Spacing = 60 * (double)Application.Current.Resources["PaddingScaleX"],
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Horizontal,
				Children = { nameArea, nameAndReport },
				WidthRequest = Width
			};

			View = RootView;
		}


	}
}
