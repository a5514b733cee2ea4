/*
 * Keeps an editable copy of the signed-in user's real name and birthday and switches between
 * viewing and editing. EditSave is the single toggle. Leaving edit mode writes the copy back into
 * the user's profile and sends it through EditUserProfile, and IsRefresh blocks another toggle
 * until that call returns. The button label and the name placeholder are derived from IsEditing,
 * and its setter raises their change notices.
 */
using System;
using System.Threading.Tasks;
using BraroNo.Models;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class PersonalInfoViewModel : BaseViewModel
    {
        private readonly User _user;

        /// <summary>
        /// Yields an empty string rather than null when the user has no account. It is computed on
        /// every read, so it raises no change notice of its own.
        /// </summary>
        public string UserName => _user.Account == null ? "" : _user.Account.UserName;

        private string _realName;

        public string RealName
        {
            get { return _realName; }
            set
            {
                if (string.Equals(_realName, value, StringComparison.Ordinal)) return;
                _realName = value;
                OnPropertyChanged();
            }
        }

        private DateTime _birthday;

        public DateTime Birthday
        {
            get { return _birthday; }
            set
            {
                if (Equals(_birthday, value)) return;
                _birthday = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A user with no account counts as temporary, the same as one whose account has TempUser
        /// set.
        /// </summary>
        public bool IsTempUser => _user.Account == null || _user.Account.TempUser;

        private bool _isEditing;

        public bool IsEditing
        {
            get { return _isEditing; }
            private set
            {
                if (_isEditing == value) return;
                _isEditing = value;
                // OperationText and RealNamePlaceHolder depend only on IsEditing, so their notices
                // are raised here alongside its own.
                OnPropertyChanged(nameof(OperationText));
                OnPropertyChanged(nameof(RealNamePlaceHolder));
                OnPropertyChanged();
            }
        }

        private bool _isRefresh;

        public bool IsRefresh
        {
            get { return _isRefresh; }
            private set
            {
                if (_isRefresh == value) return;
                _isRefresh = value;
                OnPropertyChanged();
            }
        }

        public string OperationText => IsEditing ? "保存" : "编辑";

        public string RealNamePlaceHolder => IsEditing ? "请输入真实姓名" : "尚未设置真实姓名";

        /// <summary>
        /// The edited values are copied into the shared profile before the call, so the profile
        /// keeps them even when EditUserProfile fails. An RpcException is reported through the
        /// "RpcError" message and swallowed, so EditSave still leaves edit mode. Other exceptions
        /// propagate.
        /// </summary>
        public async Task RefreshInfo()
        {
            _user.Profile.RealName = RealName;
            _user.Profile.Birthday = Birthday;
            try
            {
                await _user.EditUserProfile();
            }
            catch (RpcException)
            {
                MessagingCenter.Send<BaseViewModel>(this, "RpcError");
            }
        }

        public PersonalInfoViewModel(Foundation fd)
        {
            _user = fd.Session.User;
            IsEditing = false;
            IsRefresh = false;
            RealName = _user.Profile.RealName;
            Birthday = _user.Profile.Birthday;
        }

        /// <summary>
        /// From view mode, one call only enters edit mode. The next call saves and then leaves edit
        /// mode. A call made while a save is running returns without toggling.
        /// </summary>
        public async Task EditSave()
        {
            if (IsRefresh) return;
            if (IsEditing)
            {
                IsRefresh = true;
                await RefreshInfo();
                IsRefresh = false;
            }
            IsEditing = !IsEditing;
        }
    }
}
