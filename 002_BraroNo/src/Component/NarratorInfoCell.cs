/*
 * Builds a header view that lays out a narrator's icon beside a column holding the narrator's name
 * and introduction, with a rounded, main-colored bar under them that carries a fixed white title.
 * The image and the two labels bind to "Icon", "NarratorName" and "NarratorIntro" on whatever
 * binding context the view receives. Most sizes are multiplied by the app-wide "ContentScaleX" and
 * "ContentScaleY" resources.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
    public class NarratorInfoCell : ContentView
    {
        public NarratorInfoCell()
        {
            // The image keeps a fixed 100 by 95 size that is not multiplied by the scale
            // resources, unlike the padding and the bar below.
            var image = new CacheImage(ImageSource.FromResource("BraroNo.Images.DefaultNarrator.png"))
            {
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                WidthRequest = 95
            };
            image.SetBinding(CacheImage.ImageInfoProperty, "Icon");

            var nameLabel = new Label
            {
                Style = (Style)Application.Current.Resources["TitleStyle"],
            };
            nameLabel.SetBinding(Label.TextProperty, "NarratorName");

            var introLabel = new Label
            {
                Style = (Style)Application.Current.Resources["BodyTextStyle"]
            };
            introLabel.SetBinding(Label.TextProperty, "NarratorIntro");

            // The resource values are unboxed with casts, so a missing key or a value that is not
            // a double makes construction throw.
            var fig_x = (double)Application.Current.Resources["ContentScaleX"];
            var fig_y = (double)Application.Current.Resources["ContentScaleY"];
            // The radius is half the height (41 of 82, both scaled by fig_y), which rounds the
            // ends fully; with fig_y = 1.5 the height is 123 and the radius 61.5.
            var headerLayout = new MyRadiusStackLayout
            {
                Padding = new Thickness(40 * fig_x, 0, 38 * fig_x, 0),
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 82 * fig_y,
                Radius = (float)(41 * fig_y),
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                Children =
                {
                    new Label
                    {
                        Text = "故事列表",
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        Style = (Style)Application.Current.Resources["TitleStyle"],
                        TextColor = Color.White
                    }
                }
            };

            var labelsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    nameLabel,
                    introLabel
                },
            };

            // The image and the text column share one horizontal row, and the gap between them
            // grows with the horizontal scale.
            var rootLayout = new StackLayout
            {
                Padding = new Thickness(10, 0, 10, 0),
                Spacing = 50 * fig_x,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    image,
                    labelsLayout,
                },
            };
            // Device.OnPlatform takes values for iOS, Android and Windows Phone in that order, so
            // only iOS gets 10 of side padding. The top and bottom padding (60 and 30) follow the
            // vertical scale, and the details row is placed above the bar.
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(Device.OnPlatform(10, 0, 0), 60 * fig_y, Device.OnPlatform(10, 0, 0), 30 * fig_y),
                Spacing = 50 * fig_x,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    rootLayout,
                    headerLayout
                },
            };
        }
    }
}
