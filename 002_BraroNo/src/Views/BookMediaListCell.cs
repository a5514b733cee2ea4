/*
 * Defines a list cell for one media item, with a title and synopsis stacked in a grid on the left
 * and a play image on the right whose source follows the item's VipPlay value. Title text and
 * colour bind to FileTitle and Requestable, and the synopsis binds to ShowSynopsis, so each bound
 * item must expose these members. Sizes come from the ContentScaleX/Y resources, and the text
 * column's width is fixed only on iOS, using the device width from a dependency service.
 */
using System;
using System.Collections.Generic;
using BraroNo.ViewModels;
using BraroNo.Component;
using Xamarin.Forms;
using BraroNo.Utils;
using BraroNo.DependencyServices;
using SQLite.Net;
using Foundation = BraroNo.Foundation;

namespace BraroNo.Views
{
    public class BookMediaListCell : ViewCell
    {
        public StackLayoutButton PlayButton;
        public BookMediaListCell()
        {
            double x = (double)Application.Current.Resources["ContentScaleX"];
            double y = (double)Application.Current.Resources["ContentScaleY"];

            var titleLabel = new Label { Style = (Style)Application.Current.Resources["TitleStyle"] };
            titleLabel.SetBinding(Label.TextProperty, "FileTitle");

            var imgRequestable = new Image { Source = ImageSource.FromResource("BraroNo.Images.Narrator.VIP.png")};
            imgRequestable.SetBinding(VisualElement.IsVisibleProperty, new Binding
            {
                Converter = new GenericConverter(),
                ConverterParameter = new Dictionary<object, object> { { true, false }, { false, true } },
                Path = "Requestable"
            });

            // The title colour follows Requestable through the converter's map: true gives #35dadb
            // and false gives #5f6265.
            titleLabel.SetBinding(Label.TextColorProperty, new Binding
            {
                Converter = new GenericConverter(),
                ConverterParameter = new Dictionary<object, object> { { true, Color.FromHex("35dadb") }, { false, Color.FromHex("5f6265") } },
                Path = "Requestable"
            });


            // At y = 1 the offset is 55. It is used as both the grid's top and bottom padding, and
            // it sets the synopsis AboveHeight to 120 − 55 = 65.
            var titleBaseOffset = 55 * y;
            var synopsisLabel = new WrappedTruncatedLabel
            {
                Style = (Style)Application.Current.Resources["BodyTextStyle"],
                AboveHeight = 120 - titleBaseOffset
            };

            synopsisLabel.SetBinding(Label.TextProperty, new Binding { Path = "ShowSynopsis" });

            var stackLayout = new StackLayout
            {
                Children = { titleLabel },
                Orientation = StackOrientation.Horizontal
            };

            var textLayout = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                  {
                      new RowDefinition {Height = GridLength.Auto},
                      new RowDefinition {Height = GridLength.Auto},
                  },
                Padding = new Thickness(0, titleBaseOffset)
            };
            textLayout.Children.Add(stackLayout, 0, 0);
            textLayout.Children.Add(synopsisLabel, 0, 1);

			if (Device.RuntimePlatform == "iOS")
			{
				// The text column gets the screen width minus 190 × x. On a 375-dp-wide device at
				// x = 1 that is 185, which leaves the rest for spacing, padding and the play
				// image.
				textLayout.WidthRequest = DependencyService.Get<IDevice>().GetWidthDp() - 190 * x;
			}

                var playImg = new Image
                {
                    Source = ImageSource.FromResource("BraroNo.Images.Channels.Play.png"),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 95 * x
                };
            // The converter parameter is a tuple. Its map picks VipPlay.png for true and Play.png
            // for false, and Playing.gif goes along as the tuple's second item for the converter.
            playImg.SetBinding(Image.SourceProperty,
                    new Binding
                    {
                        Converter = new GenericConverter(),
                        ConverterParameter = Tuple.Create(new Dictionary<object, object>
                        {
                            { true, ImageSource.FromResource("BraroNo.Images.MediaResult.VipPlay.png") },
                            { false, ImageSource.FromResource("BraroNo.Images.Channels.Play.png") }
                        }, (object)ImageSource.FromResource("BraroNo.Images.Channels.Playing.gif")),
                        Path = "VipPlay"
                    });
            var singleTapwidth = 50 * (double)Application.Current.Resources["PaddingScaleX"];
            PlayButton = new StackLayoutButton
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = playImg.WidthRequest + singleTapwidth,
                Children = {playImg }
            };

            var imageLayout = new StackLayout
            {
                Children = { playImg },
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            // Left padding is 10 + 38 × x on iOS (48 at x = 1) and 30 × x elsewhere. Right padding
            // is 50 × x on iOS and 30 × x elsewhere. The 120 × x spacing separates the text grid
            // from the image column.
            var channelInfoLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = {
                                textLayout,
                                imageLayout
                            },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 120 * x,
                Padding = new Thickness(Device.OnPlatform<double>(10 + 38 * x, 30 * x, 0), 
                                        0, 
                                        Device.OnPlatform(50, 30, 30) * x, 
                                        0),
            };

            View = channelInfoLayout;
        }
    }
}
