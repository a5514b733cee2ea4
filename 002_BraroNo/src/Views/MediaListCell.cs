/*
 * Builds a list row for play-queue items, with a title label and a synopsis label stacked on the
 * left and a play icon on the right, all bound to the row item's properties. Sizes and paddings
 * are scaled by the ContentScaleX and ContentScaleY application resources, so both must exist as
 * doubles before any cell is created. The title color and the icon image follow the item's
 * Requestable and VipPlay values through GenericConverter bindings. On iOS the text column gets an
 * explicit width derived from the device width.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.Utils;
using StoryChannelItem = BraroNo.Models.PlayQueueInfo;

namespace BraroNo.Views
{
    public class MediaListCell : ViewCell
    {
        private readonly double _width;
        public MediaListCell()
        {
            // Device width in dp, taken from the platform's IDevice implementation.
            _width = DependencyService.Get<DependencyServices.IDevice>().GetWidthDp();
            // Unboxing casts, which throw if the resource key is missing or the value is not
            // stored as a double.
            var contentScaleX = (double)Application.Current.Resources["ContentScaleX"];
            var contentScaleY = (double)Application.Current.Resources["ContentScaleY"];
            var narName = new Label()
            {
                Style = (Style)Application.Current.Resources["TitleStyle"]
            };
            // Binds by property name against the cell's BindingContext, which the ListView sets to
            // each item in turn.
            narName.SetBinding(Label.TextProperty, new Binding(nameof(StoryChannelItem.FileTitle)));
            new Image 
            { 
                Source = ImageSource.FromResource("BraroNo.Images.Narrator.VIP.png")
            }.Bind(VisualElement.IsVisibleProperty, nameof(StoryChannelItem.Requestable), BindingMode.Default,
            new GenericConverter(), true, false, false, true);
            // Title color depends on Requestable: the arguments pair true with teal and false with
            // dark gray.
            narName.Bind(Label.TextColorProperty, nameof(StoryChannelItem.Requestable), BindingMode.Default,
            new GenericConverter(), true, Color.FromHex("35dadb"), false, Color.FromHex("5f6265"));
            var narSign = new Label()
            {
              TextColor = Color.FromHex("666"),
              VerticalTextAlignment = TextAlignment.Center,
              HorizontalTextAlignment = TextAlignment.Start
            };
            narSign.Style = (Style)Application.Current.Resources["BodyTextStyle"];
            // Plain path binding, so the ShowSynopsis text appears under the title.
            narSign.SetBinding(Label.TextProperty, nameof(StoryChannelItem.ShowSynopsis));
            //Line1
            var line1 = new StackLayout();
            line1.Children.Add(narName);
            line1.Orientation = StackOrientation.Horizontal;
            //Line2
            var info = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Children = 
                {
                    line1,
                    narSign
                }
            };
            //图标
            var icon = new Image { 
                Source = ImageSource.FromResource("BraroNo.Images.Channels.Play.png"),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 95 * contentScaleX 
            };
            // Icon image depends on VipPlay: true is paired with the VIP play image and false with
            // the normal play image, and the animated playing image is passed as a further
            // argument to the same Bind call.
            icon.Bind(Image.SourceProperty, nameof(StoryChannelItem.VipPlay), BindingMode.Default, 
                         new GenericConverter(), true, ImageSource.FromResource("BraroNo.Images.MediaResult.VipPlay.png"),
                         false, ImageSource.FromResource("BraroNo.Images.Channels.Play.png"),
                         ImageSource.FromResource("BraroNo.Images.Channels.Playing.gif"));
            //标识
            var mark = new StackLayout();
            // EndAndExpand pushes the icon column to the right edge of the horizontal row.
            mark.VerticalOptions = LayoutOptions.FillAndExpand;
            mark.HorizontalOptions = LayoutOptions.EndAndExpand;
            mark.Children.Add(icon);

            // On iOS the text column is capped so it leaves room for the icon and spacing. For
            // example, a 375 dp device with ContentScaleX 0.5 gives 375 - 95 = 280 dp.
            if(Device.RuntimePlatform == "iOS")
            {
                 info.WidthRequest = DependencyService.Get<DependencyServices.IDevice>().GetWidthDp() - 190 * contentScaleX;
            }

            // Device.OnPlatform takes the values in the order iOS, Android, WinPhone. The left
            // padding is an unscaled 20 on iOS and 30 × scale on Android, and the right padding is
            // 50 × scale on iOS and 10 × scale on Android. With a scale of 0.5, Android gets 15 on
            // the left and 5 on the right.
            var cell = new StackLayout()
            {
                Spacing = 120 * contentScaleX,
                Padding = new Thickness(Device.OnPlatform<double>(20,30 * contentScaleX,0),
                                        55 * contentScaleY, 
                                        Device.OnPlatform<int>(50,10,0) * contentScaleX,
                                        55 * contentScaleY),
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { info, mark }
            };
            View = cell;
        }
    }
}
