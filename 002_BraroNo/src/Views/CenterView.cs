/*
 * Builds the personal-centre page from a baby selector on a coloured header, a pair of account
 * buttons beneath it, and a bound list of setting rows. The constructor creates the page's
 * CenterViewModel, which supplies both the OptionItems list and the TempUser flag that decides
 * whether the login/register pair or the logout/account pair is shown. Commands push other pages
 * through SafePushAsync, and the logout command drives the story player and session on the
 * Foundation object in a fixed order. Each time the page appears, it asks the view model for its
 * review state.
 */
using System;
using System.Collections.Generic;
using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Models;
using BraroNo.DependencyServices;
using BraroNo.Utils;
using Xamarin.Forms;
using SQLite.Net;
using Foundation = BraroNo.Foundation;

namespace BraroNo.Views
{
    public class CenterView : WithoutBorderPage
    {
        private MediaInstResultsView _mediaInstResultsView;
        private BabyInfoView _babyInfoView;

        private readonly Foundation _fd;

        /// <summary>
        /// Returns null if BindingContext has been replaced by something other than a
        /// CenterViewModel, and OnAppearing would then throw.
        /// </summary>
        public CenterViewModel ViewModel => BindingContext as CenterViewModel;

        private MediaInstResultsView MediaInstResultsView => _mediaInstResultsView ?? (_mediaInstResultsView = new MediaInstResultsView(_fd));
        
        /// <summary>
        /// The page is created on first use and then reused, so every photo tap pushes the same
        /// instance with a fresh binding context.
        /// </summary>
        private BabyInfoView BabyInfoView => _babyInfoView ?? (_babyInfoView = new BabyInfoView());

        public CenterView(Foundation fd)
        {
            _fd = fd;
            Title = "个人中心";
            BackgroundColor = Color.White;
            BindingContext = new CenterViewModel(_fd);
            double x = (double)Application.Current.Resources["ContentScaleX"];
            double y = (double)Application.Current.Resources["ContentScaleY"];

            if (Device.RuntimePlatform == "iOS")
            {
                Icon = "Center.png";
            }
            var setMainTopLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            // Convert.ToBoolean turns the command parameter into a bool: null gives false, and a
            // string that is not a boolean throws FormatException.
            var photoTapAction = new Command(
                async isModifyModel =>
                {
                    var VM = new BabyInfoViewModel(Convert.ToBoolean(isModifyModel), _fd);
                    BabyInfoView.BindingContext = VM;
                    await SafePushAsync(BabyInfoView);
                });

            _BabySelector = new BabySelector(
                _fd,
                photoTapAction
            )
            {
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                WidthRequest = 448 * x,
                HeightRequest = 444 * y,
                Padding = new Thickness(0, 90 * y, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };

            setMainTopLayout.Children.Add(new StackLayout
            {
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                Children = { _BabySelector },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            });

            // Shared style for the four header buttons: transparent background, width 204 × x, and
            // height 212 × y on iOS or 132 × y elsewhere.
            var btnTop = new Style(typeof(Button))
            {
                BasedOn = (Style)Application.Current.Resources["InvertSmallTextBtnStyle"],
                Setters =
                {
                    new Setter
                    {
                        Property = BackgroundColorProperty,
                        Value = Color.Transparent
                    },
                    new Setter
                    {
                        Property = WidthRequestProperty,
                        Value = 204 * x
                    },
                    new Setter
                    {
                        Property = HeightRequestProperty,
                        Value = Device.OnPlatform(212, 132, 132) * y
                    },
                }
            };

            var loginOrRegisterLayout = new StackLayout
            {
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                Orientation = StackOrientation.Horizontal,
                Children = {
                    new Button
                    {
                        Text = "登录",
                        Style = btnTop,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Command = new Command(async () => {
                               await SafePushAsync(new RegisterAndLoginView(fd, false));
                        })
                    },
                    new Button
                    {
                        Text = "注册",
                        Style = btnTop,
                        HorizontalOptions = LayoutOptions.End,
                        Command = new Command(async () => {
                            await SafePushAsync(new RegisterAndLoginView(_fd, true));
                        })
                    }
                },
            };
            // This pair is shown only while the account is temporary. The logout/account pair is
            // bound to the same path through an inverting map, and both sit in one grid cell so
            // they take the same place.
            loginOrRegisterLayout.SetBinding(IsVisibleProperty, "User.Account.TempUser");

            var logoutAndAccountLayout = new StackLayout
            {
                Style = (Style)Application.Current.Resources["MainColorBackground"],
                Orientation = StackOrientation.Horizontal,
                Children = {
                    new Button
                        {
                            Text = "注销",
                            Style = btnTop,
                            HorizontalOptions = LayoutOptions.StartAndExpand,
                            Command = new Command(async () => {
                                // Playback stops before the session logs out, and the selector is
                                // refreshed for the new session before the player is reloaded,
                                // started and looped. This way playback resumes only after the
                                // account change.
                                await _fd.StoryPlayer.Stop();
                                await _fd.Session.User.Logout();
                                _BabySelector.ForceRefesh();
                                await _fd.StoryPlayer.ReloadAndPlay();
                                await _fd.StoryPlayer.Loop(null, true);
                            })
                        },
                        new Button
                        {
                            Text = "账号",
                            Style = btnTop,
                            HorizontalOptions = LayoutOptions.End,
                            Command = new Command(async () => await SafePushAsync(new PersonalInfoView(_fd)))
                        }
                },
            };
            var genericConverter = new GenericConverter();
            logoutAndAccountLayout.SetBinding(IsVisibleProperty, new Binding
            {
                Converter = genericConverter,
                ConverterParameter = new Dictionary<object, object>() {
                                { true, false },
                                { false, true }
                            },
                Path = "User.Account.TempUser"
            });

            // With no row or column set, both children land in cell 0,0 and overlap, and the
            // TempUser bindings make one of them visible at a time.
            var loginMainLayout = new Grid
            {
                Children = { loginOrRegisterLayout, logoutAndAccountLayout }
            };

            setMainTopLayout.Children.Add(loginMainLayout);

            var listView = new MyListView
            {

                ItemTemplate = new DataTemplate(typeof(SettingItemCell)),
                SeparatorColor = Color.FromHex("c2c2c2")
            };
            listView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "OptionItems");
            // Clearing the selection on each tap lets the same row fire ItemSelected again on its
            // next tap. The change back to null also raises ItemSelected, which the null check
            // below ignores.
            listView.ItemTapped += delegate (object sender, ItemTappedEventArgs e)
            {
                (sender as ListView).SelectedItem = null;
            };
            listView.ItemSelected += delegate (object sender, SelectedItemChangedEventArgs e)
            {
                var item = e.SelectedItem as SettingItem;
                if (item == null)
                {
                    return;
                }
                // The selected SettingItem runs its own action and receives this page as its
                // argument.
                item.Action(this);
            };

            setMainTopLayout.Children.Add(listView);

            this.Content = setMainTopLayout;
        }

        /// <summary>
        /// Assigned in the constructor and read later by the logout command, which calls
        /// ForceRefesh on it.
        /// </summary>
        private BabySelector _BabySelector;

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // base.OnAppearing runs first. Because the method is async void, the caller does not
            // wait for the review-state request to finish.
            await ViewModel.GetAppleReviewingState().ConfigureAwait(false);
        }
    }
}
