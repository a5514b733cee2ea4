/*
 * Builds the account center's menu of options and keeps it current. The constructor fills
 * OptionItems with four SettingItem entries, each holding an async action that receives a view and
 * pushes the next page onto it. The settings entry is also kept in a local so that a handler on
 * Foundation.PropertyChanged can swap its icon whenever NewVersionInfo changes. AppleReviewed
 * starts false and changes only when GetAppleReviewingState is awaited.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BraroNo.Models;
using BraroNo.Views;
using BraroNo.Component;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BraroNo.ViewModels
{
    public class CenterViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared application services; the session, settings, RPC state and version info are all
        /// read through it.
        /// </summary>
        private readonly Foundation _fd;

        private bool _appleReviewed;
        /// <summary>
        /// Backing field for OptionItems; it is assigned once, in the constructor.
        /// </summary>
        private ObservableCollection<SettingItem> _optionItems;

        public bool HadRegisterAndLogin
        {
            get
            {
                // All three must hold: an account exists, it is not a temporary user, and the
                // saved settings mark the user as logged in. A temporary account counts as not
                // logged in, even when IsLogin is true.
                return _fd.Session.User.Account != null
                    && !_fd.Session.User.Account.TempUser
                    && _fd.Settings.IsLogin;
            }
        }

        public User User
        {
            get
            {
                return _fd.Session.User;
            }
        }

        /// <summary>
        /// Raises change notification only when the value actually changes.
        /// </summary>
        public bool AppleReviewed
        {
            get
            {
                return _appleReviewed;
            }

            set
            {
                if (_appleReviewed == value)
                {
                    return;
                }

                _appleReviewed = value;
                OnPropertyChanged(nameof(AppleReviewed));
            }
        }

        public CenterViewModel(Foundation fd)
        {
            _fd = fd;

            // The backing field is already false, so the setter returns early here and no
            // notification is raised.
            AppleReviewed = false;

            OptionItems = new ObservableCollection<SettingItem>
            {
                new SettingItem("我的收藏", "BraroNo.Images.Center.Collection.png")
                {
                    Action = async view =>
                    {
                        // Each tap builds a fresh view model and view, so no state from an earlier
                        // visit is reused.
                        var vm = new FavoriteViewModel(_fd);
                        var v = new MediaInstResultsView(_fd)
                        {
                            BindingContext = vm
                        };
                        // The view is pushed first and its media loaded afterwards, so the page
                        // appears before its list is filled.
                        await view.SafePushAsync(v).ConfigureAwait(false);
                        await vm.InitMedia().ConfigureAwait(false);
                    }
                },
                new SettingItem("收听历史", "BraroNo.Images.Center.History.png")
                {
                    Action = async view =>
                    {
                        var vm = new HistoryViewModel(_fd);
                        var v = new MediaInstResultsView(_fd)
                        {
                            BindingContext = vm
                        };
                        await view.SafePushAsync(v).ConfigureAwait(false);
                        await vm.InitMedia().ConfigureAwait(false);
                    }
                },
                new SettingItem("升级权限", "BraroNo.Images.Center.Gartabex.png")
                {
                    Action = async view =>
                    {
                        var v = new MyGartaBexView(_fd);
                        // Read at tap time, not at construction, so a login made after this view
                        // model was created is seen.
                        if (!HadRegisterAndLogin)
                        {
                            // Users who are not registered and logged in get the login page
                            // instead, with the target view handed to it.
                            await view.SafePushAsync(new RegisterAndLoginView(_fd, false, v)).ConfigureAwait(false);
                        }
                        else
                        {
                            await view.SafePushAsync(v).ConfigureAwait(false);
                        }
                    }
                }
            };

            // SettingImage is read once here and then again on each version change, so the icon
            // matches the current NewVersionInfo.
            var settings = new SettingItem("设置", SettingImage())
            {
                Action = async view =>
                {
                    await view.SafePushAsync(new SettingView(_fd)).ConfigureAwait(false);
                }
            };
            OptionItems.Add(settings);

            // register to new version info changed to update setting icon
            _fd.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args)
            {
                // Foundation raises this event for other properties too; those are ignored.
                if (args.PropertyName != nameof(Foundation.NewVersionInfo)) {
                    return;
                }

                // The event can arrive off the UI thread, so the bound Icon is changed on the main
                // thread.
                Device.BeginInvokeOnMainThread(() => {
                    settings.Icon = SettingImage();
                });
            };
        }

        private string SettingImage()
        {
            // A non-null NewVersionInfo selects the icon variant with a dot.
            return _fd.NewVersionInfo == null
                ? "BraroNo.Images.Center.Setting.png"
                : "BraroNo.Images.Center.SettingDot.png";
        }

        public async Task GetAppleReviewingState()
        {
            // Awaited without ConfigureAwait, so on the UI thread the setter below resumes on that
            // context.
            bool isReviewing = await _fd.IsAppleReviewing();
            // True when no review is in progress; for example, IsAppleReviewing returning false
            // sets AppleReviewed to true.
            AppleReviewed = !isReviewing;
        }

        public ObservableCollection<SettingItem> OptionItems
        {
            get {
                return _optionItems;
            }

            // Private, so the menu collection can only be replaced inside this class.
            private set {
                if (Equals(_optionItems, value))
                {
                    return;
                }
                _optionItems = value;
                OnPropertyChanged(nameof(OptionItems));
            }
        }
    }
}
