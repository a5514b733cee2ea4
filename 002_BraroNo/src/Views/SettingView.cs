/*
 * Shows a settings list driven by a SettingViewModel. Selecting an item runs that item's action
 * with this page and then clears the selection. The item source is attached and refreshed each
 * time the page appears, and the view model's player timer action is removed when the page
 * disappears, so these two lifecycle methods work as a pair.
 */
using System;
using BraroNo.Component;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class SettingView : BaseView
    {
        private readonly ListView _listView;

        public SettingView(Foundation fd)
        {
            Title = "设置";
            BackgroundColor = Color.White;
            var viewModel = new SettingViewModel(fd);
            BindingContext = viewModel;

            _listView = new MyListView
            {
                ItemTemplate = new DataTemplate(typeof(SettingItemCell)),
                SeparatorColor = Color.FromHex("c2c2c2")
            };
            // Taps clear the selection so the same row can be chosen again.
            _listView.ItemTapped += (sender, e) =>
            {
                ((ListView) sender).SelectedItem = null;
            };
            // Set up the "clicked" event handler
            _listView.ItemSelected += (sender, e) =>
            {
                // Setting SelectedItem to null raises ItemSelected again with no item; this check
                // ends that second pass.
                var s = e.SelectedItem as SettingItem;
                if (s == null)
                    return;
                s?.Action(this);
                ((ListView) sender).SelectedItem = null;
            };
            Content = new StackLayout
            {
                Children =
                    {
                        _listView
                    }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Relies on BindingContext still being the SettingViewModel set in the constructor.
            var viewModel = (SettingViewModel) BindingContext;
            _listView.ItemsSource = viewModel.Items;
            viewModel.RefreshSettings();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            ((SettingViewModel) BindingContext).RemovePlayerTimerAction();
        }
    }
}
