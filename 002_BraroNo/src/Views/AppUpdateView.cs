/*
 * Shows an update check as a white 250-wide panel centred on a half-transparent black page, driven
 * by two view model flags. While IsBusy is true, row 0 shows a "checking" label and row 1 a
 * spinning indicator. When IsLoadFail is true, an error text and a confirm button appear in row 1,
 * and the button closes the modal. The view model must be set as BindingContext before InitView
 * runs, because the indicator copies ViewModel into its own context when it is built.
 */
using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Views;
using System;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class AppUpdateView : BaseView
    {
        public AppUpdateViewModel ViewModel => (AppUpdateViewModel)BindingContext;

        public AppUpdateView(AppUpdateViewModel vm)
        {
            Title = "软件更新";
            BindingContext = vm;
            Content = InitView();
        }

        private Grid InitView()
        {
            // Alpha 0.5 on black lets the page underneath show through around the centred panel.
            BackgroundColor = new Color(0,0,0,0.5);
            Grid grid = new Grid();
            grid.WidthRequest = 250;
            grid.HorizontalOptions = LayoutOptions.Center;
            grid.VerticalOptions = LayoutOptions.Center;
            grid.BackgroundColor = Color.White;
            grid.Padding = new Thickness(20, 20, 20, 20);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

            Label label = new Label { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, Text = "正在检查更新..." };
            label.SetBinding(IsVisibleProperty, "IsBusy");
            grid.Children.Add(label, 0, 0);

            // ViewModel is already set here, because the constructor assigns BindingContext before
            // calling InitView.
            ActivityIndicator indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, BindingContext = ViewModel};
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            indicator.SetBinding(IsVisibleProperty, "IsBusy");
            grid.Children.Add(indicator, 0, 1);
            
            Label label1 = new Label { Text = "软件更新出错, 请返回重试", HorizontalOptions = LayoutOptions.CenterAndExpand,VerticalOptions = LayoutOptions.CenterAndExpand };
            var btn = new LabelButton { WidthRequest = 100, HorizontalOptions = LayoutOptions.Center, TextColor = Color.FromHex("7dbe35"), FontSize = 20, Text = "确定" };
            // Uses PopModalAsync, so this view is expected to have been pushed as a modal page.
            btn.Clicked += async (sender, args) => { await Navigation.PopModalAsync(); };

            StackLayout layout = new StackLayout { HorizontalOptions = LayoutOptions.Center, Children = { label1, btn} };
            layout.SetBinding(IsEnabledProperty, "IsLoadFail");
            layout.SetBinding(IsVisibleProperty, "IsLoadFail");
            // Shares cell (0,1) with the indicator, so the two draw on top of each other if IsBusy
            // and IsLoadFail are both true.
            grid.Children.Add(layout, 0, 1);

            return grid;
        }
    }
}
