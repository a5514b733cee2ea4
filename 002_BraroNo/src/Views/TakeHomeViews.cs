/*
 * Builds the Xamarin.Forms pieces of a screen about the user's story machines: a fixed placeholder
 * row, a device row bound to one item, and a header view bound to a membership and expiry model.
 * Every part reads its styles from Application.Current.Resources, so those keys must exist before
 * any constructor runs. The two cells take their data through the list's binding context, and the
 * header takes its data from whatever binding context its parent gives it.
 */
using System;
using Xamarin.Forms;
using BraroNo.Component;
using System.Collections.Generic;
using BraroNo.Models;
using BraroNo.Utils;

namespace BraroNo.Views
{
    /// <summary>
    /// This row has fixed text and an arrow image and no bindings, so every instance looks the same
    /// whatever item it is bound to.
    /// </summary>
    public class TakeHomeItemCell : ViewCell
    {
        public TakeHomeItemCell()
        {
            var labelTitle = new Label()
            {
                Style = (Style)Application.Current.Resources ["BodyTextStyle"],
                Text = "您还没有卡哚故事机哦，带一个回家吧~"
            };

            var imageItem = new Image()
            {
                Source = ImageSource.FromResource("BraroNo.Images.Expand.Inner.png"),
                VerticalOptions = LayoutOptions.Center
            };

            // The 15:1 star columns split the width after padding. On iOS, a 320-wide row less 20
            // padding on each side leaves 280, so the label gets 262.5 and the image 17.5.
            var gridItem = new Grid()
            {
                ColumnDefinitions = {
                    new ColumnDefinition() { Width = new GridLength(15, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength (1, GridUnitType.Star) }
                },

                Padding = new Thickness((double)Device.OnPlatform<int>(20, 10, 10), 20),
                BackgroundColor = Color.White
            };
            // The label goes in column 0 and the image in column 1, both in row 0, to match the
            // column widths above.
            gridItem.Children.Add(labelTitle, 0, 0);
            gridItem.Children.Add(imageItem, 1, 0);
            View = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    gridItem
                }
            };
        }
    }

    /// <summary>
    /// Shows one bound device. The "Id" property of the row's item fills the right-aligned label.
    /// </summary>
    public class GartaBexItemCell : ViewCell
    {
        public GartaBexItemCell()
        {
            var image = new CacheImage(ImageSource.FromResource("BraroNo.Images.GartaBexMachine.png"))
            {
                WidthRequest = 50,
                HeightRequest = 50
            };
            // The "GartaBexImg" property of the bound item sets the image info. The resource image
            // passed to the constructor is only the starting source.
            image.SetBinding(CacheImage.ImageInfoProperty, "GartaBexImg");
            new CacheImageWrapped(image);
            var labelItem = new Label()
            {
                Style = (Style)Application.Current.Resources ["BodyTextStyle"],
                VerticalOptions = LayoutOptions.Center,
                Text = "卡哚兽故事机"
            };
            var id = new Label()
            {

                Style = (Style)Application.Current.Resources ["BodyTextStyle"],
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            id.SetBinding(Label.TextProperty, "Id");
            // The horizontal padding follows the same per-platform rule as the placeholder row, so
            // both kinds of row line up at the left edge.
            var item = new StackLayout()
            {
                Padding = new Thickness((double)Device.OnPlatform<int>(20, 10, 10), 0),

                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    labelItem, id
                    
                },
                HeightRequest = 50
            };
            View = item;


        }

        /// <summary>
        /// The row's content view gets the cell's binding context handed to it explicitly, before
        /// the base handler runs, so the "Id" and "GartaBexImg" bindings resolve against the bound
        /// device item.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            View.BindingContext = BindingContext;

            base.OnBindingContextChanged();
        }
    }
	
	
    /// <summary>
    /// A header that shows the membership level as an image, title and description, plus the expiry
    /// time and a rounded title bar. It expects a binding context with "Membership.Now" and
    /// "ExpiredTime".
    /// </summary>
    public class GartabexAuthView:ContentView
    {
        public GartabexAuthView()
        {
            var imageId = new Image()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 90,
                WidthRequest = 90
            };
            // The converter parameter pairs a map from each membership type to its badge image
            // with the regular badge as the second item. That gives the converter a fallback value
            // for keys that are not in the map.
            imageId.SetBinding(Image.SourceProperty,
                new Binding(
                    "Membership.Now", converter: new GenericConverter(),
                    converterParameter: new Tuple<Dictionary<object, object>, object>(
                        new Dictionary<object, object>
                        {
                            { MyMembership.MembershipType.regular, ImageSource.FromResource("BraroNo.Images.Membership.regular.png") },
                            { MyMembership.MembershipType.junior, ImageSource.FromResource("BraroNo.Images.Membership.junior.png") },
                            { MyMembership.MembershipType.senior, ImageSource.FromResource("BraroNo.Images.Membership.senior.png") }
                        },
                        ImageSource.FromResource("BraroNo.Images.Membership.regular.png"))));
            var identify = new Label()
            {
                Style = (Style)Application.Current.Resources ["TitleStyle"]
            };
            identify.SetBinding(Label.TextProperty,
                new Binding("Membership.Now", converter: new MyMembership.MembershipConverter()));
            var membership = new Label()
            {
                Style = (Style)Application.Current.Resources ["BodyTextStyle"]
            };
            membership.SetBinding(Label.TextProperty,
                new Binding("Membership.Now", 
                    converter: new MyMembership.MembershipDescConverter()));
            // Both scale factors must be stored as boxed doubles, because these unboxing casts
            // throw for any other type. They size the padding, spacing and bar so the layout
            // follows the screen.
            double scale = (double)Application.Current.Resources["ContentScaleX"];
            double scaleY = (double)Application.Current.Resources["ContentScaleY"];
            var layout = new MyRadiusStackLayout()
            {
                Padding = new Thickness(40 * scale, 0, 38 * scale, 0),
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 82 * scaleY,
                Radius = (float)(41 * scaleY),
                Style = (Style)Application.Current.Resources ["MainColorBackground"]
            };
            var label = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand,
                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                TextColor = Color.FromHex("35dadb")
            };
            // The ExpiredTimeConverter formats the bound expiry value before it reaches this
            // label.
            label.SetBinding(Label.TextProperty, "ExpiredTime", converter: new ExpiredTimeConverter());
            var title = new Label {Text = "我的卡哚故事机"};
            title.HorizontalOptions = LayoutOptions.Start;
            title.VerticalOptions = LayoutOptions.Center;
            title.Style = (Style)Application.Current.Resources["TitleStyle"];
            title.TextColor = Color.White;
            layout.Children.Add(title);
            // The texts stack vertically in this order: level name, level description, then
            // expiry.
            var sunStack = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Children = {identify, membership, label}
            };

            var stackLayout = new StackLayout()
            {
                Spacing = 50 * scale,
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Horizontal,
                Children = {imageId, sunStack}
            };
            var wrapStack = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = new Thickness((double)Device.OnPlatform<int>(10, 0, 0), 
                    60 * scaleY,
                    (double)Device.OnPlatform<int>(10, 0, 0), 5 * scaleY),
                
                Spacing = 50 * scale,
                Orientation = StackOrientation.Vertical,
                Children = {stackLayout, layout}
            };
            Content = wrapStack;
            

        }
    }
	

}
