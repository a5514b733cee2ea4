/*
 * Tabbed main screen that creates one tab per menu item of a HomeViewModel built from the given
 * Foundation. It keeps its title equal to the selected tab's and alerts on RpcError messages only
 * while it is on screen.
 */
using BraroNo.ViewModels;
using storyplayer;
using Xamarin.Forms;

namespace BraroNo.Views
{
    public class MainView : TabbedPage
    {
        private Foundation _fd;
        public Foundation Fd
        {
            get { return _fd; }
            private set
            {
                // Skips the change notification when the same instance is assigned again.
                if (Equals(_fd, value)) return;
                _fd = value;
                OnPropertyChanged(nameof(Fd));
            }
        }

        private HomeViewModel ViewModel => BindingContext as HomeViewModel;

        public MainView(Foundation fd)
        {
            Fd = fd;
            // Must come before the loop, because ViewModel reads BindingContext and would be null
            // until this is set.
            BindingContext = new HomeViewModel(fd);

            foreach (var menuItem in ViewModel.MenuItems)
            {
                Children.Add(HomeViewModel.ItemTargetPageMapping(menuItem.ItemTarget,fd));
            }
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            Title = CurrentPage.Title;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Subscribe<BaseViewModel, string>(this, "RpcError", async (sender, message) => await DisplayAlert("发生错误", message, "确定"));

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Paired with the subscription in OnAppearing, so the page raises no alerts while
            // hidden.
            MessagingCenter.Unsubscribe<BaseViewModel, string>(this, "RpcError");
        }

    }
}
