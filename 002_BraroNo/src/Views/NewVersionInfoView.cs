/*
 * Shows a dialog announcing a new app version: a white centered card on a half-transparent black
 * page, holding a version headline, a divider, a scrollable change log and Cancel and Download
 * buttons. Everything binds to the AppUpdateViewModel passed to the constructor, which becomes the
 * page's BindingContext before InitView builds the controls. Both buttons close the page with
 * PopModalAsync, so the page must have been pushed modally. Download then calls DownloadApp on the
 * view model.
 */
using System;
using Xamarin.Forms;
using BraroNo.ViewModels;
using BraroNo.Component;

namespace BraroNo.Views
{
    public class NewVersionInfoView : ContentPage
    {
        /// <summary>
        /// Typed view of BindingContext. The setter ignores a value equal to the current one and
        /// raises PropertyChanged for ViewModel only on a real change.
        /// </summary>
        AppUpdateViewModel ViewModel
        {
            get { return BindingContext as AppUpdateViewModel; }
            set
            {
                if (Equals(ViewModel, value))
                    return;
                
                BindingContext = value;
                OnPropertyChanged("ViewModel");
            }
        }

        public NewVersionInfoView(AppUpdateViewModel vm)
        {
            // Alpha 0.5 gives a half-transparent black backdrop around the opaque white card.
            BackgroundColor = new Color(0, 0, 0, 0.5);
            ViewModel = vm;
            this.Content = InitView();
        }

        Grid InitView()
        {
            var grid = new Grid
            {
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.White,
                Padding = new Thickness(20, 20, 20, 20)
            };
            // Five auto-height rows, each sized to its content. Rows 0 to 3 are filled below with
            // the headline, divider, change log area and buttons.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

            //有新版本
            var label = new Label()
            {
                FontSize = 16,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Green
            };
            // StringFormat wraps the bound version text in a headline meaning "New version {0}
            // released!".
            label.SetBinding(Label.TextProperty, new Binding { Path = "LastVersionText ", StringFormat = "新版本 {0} 已发布！" });
            grid.Children.Add(label, 0, 0);
            //分隔线
            var divider = new BoxView()
            {
                Color = Color.Green,
                HeightRequest = 1,
                Opacity = 0.5,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            grid.Children.Add(divider, 0, 1);
            //更新内容
            label = new Label()
            {
                FontSize = 12,
                TextColor = Color.FromHex("5f6265")
            };
            // Expression-based binding to AppChangeLog. The label sits inside a scroll view, so a
            // long change log scrolls within a bounded area.
            label.SetBinding<AppUpdateViewModel>(Label.TextProperty, vm => vm.AppChangeLog);

            
            var scrollView = new ScrollView()
            {
                IsClippedToBounds = true,
                Padding = 8,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = label
            };

            //仅为定位
            var line1 = new StackLayout()
            {
                HeightRequest = 150,
                Children = { scrollView }
            };
            // The holder's fixed 150 height bounds the scroll view inside an otherwise auto-sized
            // row, so the dialog does not grow with the change log.
            grid.Children.Add(line1, 0, 2);

            //按钮区
            var cancel = new LabelButton()
            {
                TextColor = Color.Green,
                FontSize = 20,
                Text = "取消"
           };

           // Cancel only closes the dialog.
           cancel.Clicked += async (sender, args) =>
           {
                await this.Navigation.PopModalAsync();
           };

            var ok = new LabelButton()
            {
                TextColor = Color.Green,
                FontSize = 20,
                Text = "下载"
           };

           // Closes the dialog first and then starts the download. ViewModel reads BindingContext,
           // so it must still be the AppUpdateViewModel at that point.
           ok.Clicked += async (sender, args) =>
           {
                await this.Navigation.PopModalAsync();
                ViewModel.DownloadApp();
           };

            // Places the buttons side by side and centered, each wrapped in a ContentView whose
            // padding of 10 spaces them apart.
            var line2 = new StackLayout() {  
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(20,0,20,0),
                Children = { 
                    new ContentView{ 
                        Padding = 10,
                        Content = cancel
                    },
                    new ContentView
                    {
                        Padding = 10,
                        Content = ok
                    }
                }
            };
            grid.Children.Add(line2, 0, 3);

            return grid;
        }
    }
}
