/*
 * Base page for the app's views, giving each one a BaseViewModel context and guarded navigation
 * helpers. On Android, modal pushes go through Navigation. On other platforms, the page is added
 * to a static list and announced through DisplayPageModalRequested, and the handler may return a
 * task for the caller to await. SafePushAsync uses a static flag, so at most one push runs at a
 * time across all BaseView instances. While the page is shown, a PlayableViewModel context is set
 * to follow the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Views;
using StoryPlayer;
using Xamarin.Forms;

namespace BraroNo.Views
{
	public class BaseView:CustomNavigationBarPage
	{
        /// <summary>
        /// Static, so it is shared by every page; its last entry is what SafePushModalAsync
        /// compares against on non-Android platforms.
        /// </summary>
        public static IList<Page> IosMadalStack = new ObservableRangeCollection<Page>();

        public BaseView()
	    {
	        BindingContext = new BaseViewModel();
	    }

        public BaseViewModel BaseViewModel => BindingContext as BaseViewModel;

        public async void OnShaked(object sender, EventArgs e)
        {
        }

	    public async Task SafePushModalAsync(Page v, bool animated = false)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                // Skips the push when the same page is already on top, so a repeated call does not
                // stack it twice.
                if (Navigation.ModalStack.LastOrDefault() != v)
                {
                    await Navigation.PushModalAsync(v, animated);
                }
            }
            else
            {
                if (IosMadalStack.LastOrDefault() != v)
                    await PushModalAsync(v, animated);
            }
            
        }

        /// <summary>
        /// Sets Animated first, so a handler can read it, and then raises the event; if there is no
        /// handler or it leaves DisplayingPageTask null, it returns an already-completed task.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated)
        {

            Animated = animated;
            IosMadalStack.Add(page);
            var p = DisplayPageModalRequested;
            Task result = null;
            if (p != null)
            {
                var arg = new DisplayPageModalRequestedEventArgs(page);
                p(this, arg);
                result = arg.DisplayingPageTask;
            }

            return result ?? Task.FromResult<object>(null);

        }

        private bool _animated;

        public bool Animated
        {
            get { return _animated; }
            set
            {
                // Returning early avoids raising PropertyChanged when the value does not change.
                if (_animated == value) { return; }

                _animated = value;
                OnPropertyChanged("Animated");
            }
        }

        public sealed class DisplayPageModalRequestedEventArgs : EventArgs
        {
            public Task DisplayingPageTask { get; set; }

            public Page PageToDisplay { get; }

            public DisplayPageModalRequestedEventArgs(Page modalPage)
            {
                PageToDisplay = modalPage;
            }
        }

        public event EventHandler<DisplayPageModalRequestedEventArgs> DisplayPageModalRequested;

        public async Task SafePopModalAsync(bool animate = false)
        {
            // With no modal pages, it returns without calling PopModalAsync.
            if (Navigation.ModalStack.Count <= 0)
            {
                return;
            }
            await Navigation.PopModalAsync(animate);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A view model that follows the player does so only while its page is shown.
            (BindingContext as PlayableViewModel)?.FollowPlayer(true);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as PlayableViewModel)?.FollowPlayer(false);
        }


        private static int _pushing;
        public async Task SafePushAsync(Page v)
        {
            // CompareExchange writes 1 only if the value was 0 and returns the old value; 1 means
            // another push is in progress, so this call returns without pushing.
            if (Interlocked.CompareExchange(ref _pushing, 1, 0) == 1) return;
            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    NavigationPage.SetHasNavigationBar(v, false);
                }


                // A page that already has a parent sits in a navigation hierarchy, so it is not
                // pushed again.
                if (v.Parent == null)
                {
                    await Navigation.PushAsync(v);
                }
            }
            finally
            {
                // The flag is cleared after the push, also when PushAsync throws, so later pushes
                // still run.
                _pushing = 0;
            }
        }

        /// <summary>
        /// Re-enables the page that raised Appearing and unhooks itself, so it runs only once for
        /// each subscription.
        /// </summary>
        private void v_Appearing(object sender, EventArgs e)
        {
            (sender as Page).IsEnabled = true;
            (sender as Page).Appearing -= v_Appearing;
        }
    }
}
