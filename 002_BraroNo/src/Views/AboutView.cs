/*
 * Builds an information page whose labels all bind to properties of an AboutViewModel created in
 * the constructor. The layout is not built in the constructor. OnAppearing calls InitView, which
 * reads scale factors and styles from the application resource dictionary, creates the image and
 * labels, and assigns a new Content tree each time the page appears. The bindings resolve through
 * the page's BindingContext, which the constructor sets before any appearance can trigger
 * InitView.
 */
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class AboutView : BaseView
    {
        public AboutView(Foundation fd)
        {
            this.Title = "关于";
            BackgroundColor = Color.White;
            // InitView may run many times, but every rebuilt label binds to this same view model
            // instance.
            var vm = new ViewModels.AboutViewModel(fd);
            BindingContext = vm;
        }

        public void InitView(){
            // Both factors are unboxed as double, so a missing key throws KeyNotFoundException and
            // a value stored as another type throws InvalidCastException. They scale only paddings
            // and spacing, not font sizes or the image width.
            var ScaleX = (double)Application.Current.Resources["PaddingScaleX"];
            var ScaleY = (double)Application.Current.Resources["PaddingScaleY"];

            //版权
            var copyright = new Label()
            {
                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            // The path is a plain string checked only at run time, so a misspelled property leaves
            // the label empty rather than failing.
            copyright.SetBinding(Label.TextProperty, "CopyrightText");

            //服务热线
            var servicePhone = new Label()
            {
                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            servicePhone.SetBinding(Label.TextProperty, "ServicePhoneText");
            var qqgroup = new Label()
            {
                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            qqgroup.SetBinding(Label.TextProperty, "QqGroupText");
            var wechat = new Label()
            {
                Style = (Style)Application.Current.Resources["SmallTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            wechat.SetBinding(Label.TextProperty, "WeChatText");

            var line3 = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children = 
                {
                    servicePhone,qqgroup,wechat,copyright
                }
            };
                                    
            //icon
            var iconImg = new Image(){WidthRequest = 100};
            // FromResource loads an embedded resource by its manifest name, so this string must
            // match the namespace-qualified resource path exactly.
            iconImg.Source = Xamarin.Forms.ImageSource.FromResource("BraroNo.Images.Center.GartabexIcon.png");
           
            //标语
            var title = new Label()
            {
                Style = ((Style)Application.Current.Resources["TitleStyle"]),
                HorizontalOptions = LayoutOptions.Center
            };
            title.SetBinding(Label.TextProperty, "SloganText");
            //版本
            var version = new Label()
            {
                Style = (Style)Application.Current.Resources["BodyTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            version.SetBinding(Label.TextProperty, "VersionText");
            //简介
            var introduce = new Label()
            {
                Style = (Style)Application.Current.Resources["BodyTextStyle"],
                HorizontalOptions = LayoutOptions.Center
            };
            introduce.SetBinding(Label.TextProperty, "IntroduceText");
            // For example, with ScaleX 0.5 and ScaleY 0.5 the introduction gets 100 on the left
            // and right, 50 above and 75 below.
            var line2 = new StackLayout
            {
                Padding = new Thickness(200*ScaleX,100*ScaleY,200*ScaleX,150*ScaleY),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    introduce

                }
            };


            //按钮
            var btnAppComment = new Button()
            {
                Text = "评价我们",
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                TextColor = Color.White,
                BorderRadius = 3,
                HeightRequest = 40,
                WidthRequest = 120
            };
            var btnWechatPause = new Button()
            {
                Text = "官方微信",
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                TextColor = Color.White,
                BorderRadius = 3,
                HeightRequest = 40,
                WidthRequest = 90

            };
            var line1 = new StackLayout
            {
                Spacing = 40 * ScaleY,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    btnAppComment,btnWechatPause
                }
            };

            // Assigning Content replaces whatever tree an earlier appearance built, so controls
            // are never stacked twice. The top and bottom paddings scale with ScaleY only.
            Content = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Center,              
                Padding = new Thickness(0, 120 * ScaleY, 0, 90 * ScaleY),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    iconImg,title,version,line2,line3
                }
            };
        }

        protected override void OnAppearing()
        {
            // InitView runs first, so the freshly built layout already exists when
            // base.OnAppearing is reached.
            this.InitView();
            base.OnAppearing();
        }
    }

}
