/*
 * Presents a share dialog as a white, centred panel over a half-transparent backdrop, listing
 * three share targets and a back label. The constructor must set the ShareViewModel before InitUi
 * runs, because each target's click handler calls into ViewModel, which is read from
 * BindingContext at click time. Each target row is a StackLayoutButton holding an
 * embedded-resource image and a label, and clicking it calls the matching ShareTo method. The back
 * label calls PopModalAsync, closing the topmost modal page.
 */
using System;
using System.Collections.Generic;
using BraroNo.Component;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
    class ShareView : ContentPage
    {
        /// <summary>
        /// Backed by BindingContext. The setter does nothing when the new value Equals the current
        /// one; otherwise it stores it and raises PropertyChanged under this property's name.
        /// </summary>
        private ShareViewModel ViewModel
        {
            get { return BindingContext as ShareViewModel; }
            set
            {
                if (Equals(ViewModel, value))
                    return;
                BindingContext = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Each call builds new controls and replaces Content, and the old controls are discarded.
        /// </summary>
        public void InitUi()
        {
            var shareListFrame = new StackLayoutButton() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.Center, HeightRequest = 30 };
            shareListFrame.Children.Add(new Label { Text = "分享", TextColor = Color.Green });
            shareListFrame.Children.Add(new BoxView { Color = Color.Green, HeightRequest = 1, Opacity = 0.5, VerticalOptions = LayoutOptions.EndAndExpand });
            // Black at 0.5 alpha behind the white panel dims whatever lies beneath the page.
            BackgroundColor = new Color(0, 0, 0, 0.5);

            var talnenexFrame = new StackLayoutButton { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.CenterAndExpand, Padding = new Thickness(30, 0, 0, 0), HeightRequest = 30 };
            talnenexFrame.Children.Add(new Image { Source = ImageSource.FromResource("BraroNo.Images.ThirdParty.Talnenex.png") });
            talnenexFrame.Children.Add(new Label { Text = "微博", VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromHex("5f6265") });
            // The view model is looked up on each click, not captured when the row is built.
            talnenexFrame.Clicked+=(sender,args)=>ViewModel.ShareToTalnenex();
            var wechatFrame = new StackLayoutButton { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(30, 0, 0, 0), HeightRequest = 30 };
            wechatFrame.Children.Add(new Image { Source = ImageSource.FromResource("BraroNo.Images.ThirdParty.Wechat.png") });
            wechatFrame.Children.Add(new Label { Text = "微信", VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromHex("5f6265") });
            wechatFrame.Clicked += (sender, args) => ViewModel.ShareToWechat();
            var wechatTimeLineFrame = new StackLayoutButton { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(30, 0, 0, 0), HeightRequest = 30 };
            wechatTimeLineFrame.Children.Add(new Image { Source = ImageSource.FromResource("BraroNo.Images.ThirdParty.WechatTimeLine.png") });
            wechatTimeLineFrame.Children.Add(new Label { Text = "朋友圈", VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromHex("5f6265") });
            wechatTimeLineFrame.Clicked += (sender, args) => ViewModel.ShareToWechatTimeLine();

            var CancelLabel = new LabelButton { Text = "返回", TextColor = Color.Green };
            CancelLabel.Clicked += (o2, e2) => Navigation.PopModalAsync();
            // Two auto-height rows are defined, but the only child sits in row 0, column 0.
            Content = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 20, 20, 20),
                BackgroundColor = Color.White,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(0,GridUnitType.Auto)},
                },
                Children =
                {
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            BackgroundColor = Color.White,
                            WidthRequest=200,
                            Children =
                            {
                                shareListFrame,
                                talnenexFrame,
                                new BoxView { Color = Color.Gray, HeightRequest = 0.5, Opacity=0.5, VerticalOptions = LayoutOptions.EndAndExpand },
                                wechatFrame,
                                new BoxView { Color = Color.Gray, HeightRequest = 0.5, Opacity=0.5, VerticalOptions = LayoutOptions.EndAndExpand },
                                wechatTimeLineFrame,
                                new BoxView { Color = Color.Gray, HeightRequest = 0.5, Opacity=0.5, VerticalOptions = LayoutOptions.EndAndExpand },
                                new ContentView{VerticalOptions=LayoutOptions.CenterAndExpand,HorizontalOptions=LayoutOptions.CenterAndExpand,Content=CancelLabel},
                            }
                        },
                        0,0
                    }
                }
            };
        }
        /// <summary>
        /// shareUri and images default to null and are passed unchanged to ShareViewModel together
        /// with the text and share type.
        /// </summary>
        public ShareView(Foundation fd, ShareType st, string shareText, Uri shareUri = null, List<Image> images = null)
        {
            ViewModel = new ShareViewModel(fd,st, shareText, shareUri, images); // 第一步：设定ViewModel
            InitUi(); // 第二步：iitUi
            
        }
    }
}
