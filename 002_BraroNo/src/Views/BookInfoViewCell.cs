/*
 * Builds a horizontal header view with a bound title and abstract on the left and a rounded badge
 * with fixed text on the right, with every size scaled by factors read from application resources.
 * The title binds to PlayQueueInfo.FileTitle and the abstract to Abstract, so the binding context
 * must expose both.
 */
using BraroNo.ViewModels;
using BraroNo.Component;
using Xamarin.Forms;
using BraroNo.DependencyServices;
using BraroNo.Utils;
using SQLite.Net;
using Foundation = BraroNo.Foundation;

namespace BraroNo.Views
{
	public class BookInfoViewCell : ContentView
	{
		public BookInfoViewCell ()
		{
		    double PaddingY = (double)Application.Current.Resources["PaddingScaleY"];
            var bookNameLabel = new Label {Style = (Style) Application.Current.Resources["TitleStyle"]};

			bookNameLabel.SetBinding(Label.TextProperty, "PlayQueueInfo.FileTitle");

			var abstractLabel = new Label { Style = (Style)Application.Current.Resources["BodyTextStyle"]};
		    
            abstractLabel.SetBinding(Label.TextProperty, "Abstract");

		    // Left padding is 30 + 38 × PaddingScalX on iOS (68 at scale 1) and 10 elsewhere, and
		    // the two labels are spaced 50 × PaddingScaleY apart.
		    var infoLayout = new StackLayout {Padding = new Thickness(Device.OnPlatform<double>(30 + 38 * (double)Application.Current.Resources["PaddingScalX"], 10, 10), 0, 10, 0), Spacing = PaddingY*50};

			infoLayout.Children.Add(bookNameLabel);
            infoLayout.Children.Add(abstractLabel);

			var radius = 15f;

		    double x = (double)Application.Current.Resources["ContentScaleX"];
		    double y = (double)Application.Current.Resources["ContentScaleY"];

            // The radius of 41 × y is half of the 82 × y height, so at y = 1 the two rounded left
            // corners form a half-circle end.
            var recommendationLayout = new MyRadiusStackLayout(new[] {Corner.BottomLeft, Corner.TopLeft})
			{
			    HeightRequest =  82 * y,
                Padding = new Thickness(38 * x, 0, 38 * x, 0),
			    Style = (Style) Application.Current.Resources["MainColorBackground"],
			    Radius = (float)(41 * y),
				Orientation = StackOrientation.Horizontal,
 				Children = 
				{
					new Label
					{
						Text = "推荐故事",
						HorizontalOptions = LayoutOptions.Start,
						VerticalOptions = LayoutOptions.Center,
						TextColor = Color.White,
						Style = (Style) Application.Current.Resources["TitleStyle"],
					},
				}
			};

			var infoView = new StackLayout {
				Children = { infoLayout, recommendationLayout },
				Spacing = 60,
                Padding = new Thickness(0, PaddingY* 65, 0, 0),
				Orientation = StackOrientation.Horizontal
			};

			Content = infoView;
		}
	}
}
