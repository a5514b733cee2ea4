/*
 * Backs the slide-out home menu. It builds four menu entries, maps a chosen ItemTarget to a new
 * page, and shows the user's name and a child avatar. Name and avatar follow "UserUpdate" messages
 * from MessagingCenter. Whenever the Foundation raises PropertyChanged, the centre entry's icon
 * and the menu icon switch between badge and plain images by whether NewVersionInfo is set. Each
 * property setter raises PropertyChanged only when the value changes.
 */
using System;
using System.Collections.ObjectModel;
using BraroNo.Helpers;
using BraroNo.Models;
using BraroNo.Utils;
using BraroNo.Views;
using Xamarin.Forms;
using ImageSource = Xamarin.Forms.ImageSource;

namespace BraroNo.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        public new const string TitlePropertyName = "Title";
        private FileImageSource _icon;
        public FileImageSource Icon
        {
            get { return _icon; }
            set
            {
                if (Equals(_icon, value))
                {
                    return;
                }

                _icon = value;
                OnPropertyChanged("Icon");
            }
        }

        /// <summary>
        /// Every call builds a fresh page; any target without its own case falls back to the player
        /// page, so every value yields a page.
        /// </summary>
        public static Page ItemTargetPageMapping(ItemTarget it, Foundation fd)
        {
            switch (it)
            {
                case ItemTarget.Player:
                    return new PlayerView(fd);
                case ItemTarget.StoryFm:
                    return new StoryFmView(fd);
                case ItemTarget.StorySet:
                    return new OptionalFmView(fd);
                case ItemTarget.Center:
                    return new CenterView(fd);
                default:
                    return new PlayerView(fd);
            }
        }

        /// <summary>
        /// Kept because the message handler and SetBadge read Settings and NewVersionInfo after
        /// construction.
        /// </summary>
        private readonly Foundation _fd;

        private string _title;
        /// <summary>
        /// Held separately from MenuItems so SetBadge can change this entry's icon without
        /// searching the collection.
        /// </summary>
        private readonly HomeMenuItem _centerItem;

        public string Title
        {
            get { return _title; }
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(TitlePropertyName);
            }
        }


        private ObservableCollection<HomeMenuItem> _menuItems;

        public ObservableCollection<HomeMenuItem> MenuItems
        {
            get { return _menuItems; }
            set
            {
                if (Equals(_menuItems, value))
                {
                    return;
                }

                _menuItems = value;
                OnPropertyChanged("MenuItems");
            }
        }

        public HomeViewModel(Foundation fd)
        {
            // The string converts to a FileImageSource through the Xamarin.Forms implicit
            // conversion; SetBadge below may replace it at once.
            Icon = "slideout.png";

            _fd = fd;

            MenuItems = new ObservableCollection<HomeMenuItem>
            {
                new HomeMenuItem {Id = 0, Title = "正在播放", ItemTarget = ItemTarget.Player, IconName = "Player.png"},
                new HomeMenuItem {Id = 1, Title = "电台频道", ItemTarget = ItemTarget.StoryFm, IconName = "StoryFM.png"},
                new HomeMenuItem {Id = 2, Title = "故事分类", ItemTarget = ItemTarget.StorySet, IconName = "StoryDemand.png"}
            };

            _centerItem = new HomeMenuItem {Id = 3, Title = "个人中心", ItemTarget = ItemTarget.Center, IconName = "Center.png"};
            MenuItems.Add(_centerItem);

            // A null sender is ignored. A missing or temporary account, or a logged-out setting,
            // blanks the name so CurrUserName shows its login prompt. Otherwise the account name
            // is shown and the avatar follows the current baby's gender.
            MessagingCenter.Subscribe<User>(this, "UserUpdate", (User sender) =>
            {
                if (sender == null)
                {
                    return;
                }

                if (sender.Account == null || sender.Account.TempUser || !_fd.Settings.IsLogin)
                {
                    CurrUserName = string.Empty;
                }
                else
                {
                    CurrUserName = sender.Account.UserName;
                    BabyInfo babyInfo = sender.CurrentBaby;
                    if (babyInfo == null)
                    {
                        // With no current baby the avatar keeps its previous value.
                        return;
                    }

                    BabyImageSource = LayoutHelper.GenChildImageSource(babyInfo.Gender);
                }
            });

            SetBadge();
            // Any Foundation property change, whatever its name, re-runs SetBadge.
            _fd.PropertyChanged += delegate
            {
                SetBadge();
            };
        }

        ~HomeViewModel()
        {
            // Removes the "UserUpdate" subscription when the garbage collector finalizes this
            // instance.
            MessagingCenter.Unsubscribe<User>(this, "UserUpdate");
        }

        private string _userName;
        public string CurrUserName
        {
            get
            {
                // Null and empty both read as the login prompt, which is why the message handler
                // stores string.Empty to log the name out.
                return string.IsNullOrEmpty(_userName) ? "请点选图标登录" : _userName;
            }
            set
            {
                if (string.Equals(_userName, value, StringComparison.Ordinal))
                {
                    return;
                }

                _userName = value;
                OnPropertyChanged("CurrUserName");
            }
        }

        private ImageSource _babyImageSource;

        public ImageSource BabyImageSource
        {
            get
            {
                // Until an avatar is assigned, the female child image is shown.
                return _babyImageSource ?? LayoutHelper.GenChildImageSource(GenderType.female);
            }
            set
            {
                if (Equals(_babyImageSource, value))
                {
                    return;
                }

                _babyImageSource = value;
                OnPropertyChanged("BabyImageSource");
            }
        }

        public ItemTarget HeadViewItemTarget => ItemTarget.Center;

        /// <summary>
        /// Runs once from the constructor and again on each Foundation property change. Icon raises
        /// PropertyChanged through its setter, while _centerItem.IconName is assigned in place.
        /// </summary>
        public void SetBadge()
        {
            if (_fd.NewVersionInfo != null)
            {
                _centerItem.IconName = "CenterWithBadge.png";
                Icon = "slideoutWithBadge.png";
            }
            else
            {
                _centerItem.IconName = "Center.png";
                Icon = "slideout.png";
            }
        }
    }
}
