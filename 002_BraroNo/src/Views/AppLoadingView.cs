/*
 * Shows a busy overlay on a half-transparent black background. A text label and a spinner sit in
 * two auto-sized grid rows, and both are visible only while the AppLoadingViewModel's IsBusy is
 * true. A back-button override keeps the page from being dismissed.
 */
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class AppLoadingView : ContentPage
    {
        /// <summary>
        /// Casts whatever BindingContext holds. It is the view model only because the constructor
        /// assigns it before InitView reads this property.
        /// </summary>
        public ViewModels.AppLoadingViewModel ViewModel => (ViewModels.AppLoadingViewModel)BindingContext;

        public AppLoadingView()
        {
            BindingContext = new ViewModels.AppLoadingViewModel();
            Content = InitView();

        }

        Grid InitView(){
            BackgroundColor = new Color(0, 0, 0, 0.5);

            var grid = new Grid
            {
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor =Color.Transparent,
                Padding = new Thickness(20,20,20,20)
            };

            grid.RowDefinitions.Add(new RowDefinition{ Height = new GridLength(0,GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition{ Height = new GridLength(0,GridUnitType.Auto) });

            var placeholder = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "努力连接中..."
            };
            placeholder.SetBinding(Label.IsVisibleProperty, "IsBusy");
                
            grid.Children.Add(placeholder, 0, 0);
                
            var indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = Color.Red,
                BindingContext = ViewModel
            };
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy");
                
            grid.Children.Add(indicator, 0, 1);
            return grid;
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the hardware back button cannot leave
        /// this page.
        /// </summary>
        protected override bool OnBackButtonPressed(){
            return true;
        }
    }
}
