/*
 * Shows a modal overlay with an optional tip text above a running activity indicator, centred in a
 * 250-wide box on a half-transparent black backdrop. The constructor builds the layout first and
 * only then fills in the tip. The back button is swallowed, so the overlay stays until code
 * removes it.
 */
using Xamarin.Forms;
using BraroNo.ViewModels;

namespace BraroNo.Views
{
    class IndicatorLoadingView : ModalPage
    {
        public Label IndicatorTipsLabel;

        /// <summary>
        /// Hard cast: throws InvalidCastException if BindingContext holds a non-null object that is
        /// not a BaseViewModel.
        /// </summary>
        public BaseViewModel ViewModel => (BaseViewModel)BindingContext;

        public IndicatorLoadingView(string tips = null)
        {
            HadAddToolBarList = true;
            Content = InitView();
            // Must follow InitView, which creates the label; a null tips leaves the label empty.
            IndicatorTipsLabel.Text = tips;
        }

        Grid InitView()
        {
            BackgroupImagePath = "Register.jpg";
            BackgroundColor = new Color(0, 0, 0, 0.5);
            var grid = new Grid
            {
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                Padding = new Thickness(20, 20, 20, 20)
            };
            // Both rows size to their content, with the tip in row 0 and the indicator in row 1.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) });

            IndicatorTipsLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            grid.Children.Add(IndicatorTipsLabel, 0, 0);

            var indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = true
            };
            grid.Children.Add(indicator, 0, 1);



            var align = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = new Color(0, 0, 0, 0.5),
            };
            align.Children.Add(grid);
            return align;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the page is not popped.
            return true;
        }
    }
}
