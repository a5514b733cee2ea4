/*
 * Builds a menu page entirely in code: a header holding a tappable image and the current user name
 * above a list of menu items, all bound to a HomeViewModel. Tapping the header image or a list row
 * goes through the ItemTargetSelection setter. That setter raises a property change and then
 * invokes ItemTargetSelectionChange, so an owner can react to the chosen target. The owner must
 * assign that delegate before taps happen, because the setter only calls whatever is assigned at
 * that moment.
 */
using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;
using BraroNo.Utils;
using System;
using ImageButton = BraroNo.Component.ImageButton;

namespace BraroNo.Views
{
    public class HomeMasterView : ContentPage
    {
        private ItemTarget _itemTargetTargerSelection;
        /// <summary>
        /// Public delegate field that may stay null; the setter invokes it with ?. so an unset
        /// listener is skipped.
        /// </summary>
        public Action<ItemTarget> ItemTargetSelectionChange;

        public ItemTarget ItemTargetSelection
        {
            get => _itemTargetTargerSelection;
            set
            {
                // Assigning a target equal by == to the current one does nothing, so neither the
                // property change nor the callback fires.
                if (_itemTargetTargerSelection == value) return;
                _itemTargetTargerSelection = value;
                OnPropertyChanged(nameof(ItemTargetSelection));
                ItemTargetSelectionChange?.Invoke(_itemTargetTargerSelection);
            }
        }

        public HomeMasterView(HomeViewModel viewModel)
        {
            BindingContext = viewModel;
            Title = "menu";
            Icon = viewModel.Icon;

            if ("Android" == Device.RuntimePlatform)
            {
                // On Android the icon's File is also bound, by the property name Icon, so it can
                // follow later changes rather than only the value copied above.
                Icon.SetBinding(FileImageSource.FileProperty, nameof(viewModel.Icon));
            }

            BackgroundColor = Color.FromHex(SColorHex.HomeMasterBackgound);

            var headView = new StackLayout();
            // The header image selects the view model's HeadViewItemTarget through the same setter
            // as the list.
            var headImage = new ImageButton
            {
                Command = new Command(() => ItemTargetSelection = viewModel.HeadViewItemTarget),
                HeightRequest = 80,
                WidthRequest = 80
            };
            headImage.SetBinding(ImageButton.SourceProperty, nameof(viewModel.BabyImageSource));
            headView.Children.Add(headImage);
            var headLabel = new CustomLabel(18)
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            headLabel.SetBinding(Label.TextProperty, nameof(viewModel.CurrUserName));
            headView.Children.Add(headLabel);

            // Each row binds an icon and a title by name to the properties of a HomeMenuItem.
            var cell = new DataTemplate(() =>
            {
                var img = new Image();
                img.SetBinding(Image.SourceProperty, nameof(HomeMenuItem.IconName));
                var lbl = new CustomLabel(18)
                {
                    TextColor = Color.FromHex(SColorHex.HomeMasterFontColor),
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                lbl.SetBinding(Label.TextProperty, nameof(HomeMenuItem.Title));
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        BackgroundColor = Color.Transparent,
                        Padding = new Thickness(15, 0, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = 50,
                        Children =
                        {
                            new ContentView { Padding= new Thickness(12), Content = img},
                            lbl
                        }
                    }
                };
            });

            var listView = new ListView
            {
                HasUnevenRows = true,
                ItemTemplate = cell,
                ItemsSource = viewModel.MenuItems
            };
            listView.ItemTapped += (sender, args) =>
            {
                // Reads SelectedItem rather than the tap arguments, and ignores the tap when it is
                // not a HomeMenuItem, for example when it is null.
                if (!(listView.SelectedItem is HomeMenuItem homeMenuItem)) return;
                ItemTargetSelection = homeMenuItem.ItemTarget;
            };

            // Spacing 0 keeps the list directly under the header.
            var mainLayout = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    headView,
                    listView
                }
            };

            Content = mainLayout;
        }

   }
}
