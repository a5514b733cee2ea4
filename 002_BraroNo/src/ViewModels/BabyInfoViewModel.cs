/*
 * Backs a form that either adds a baby or edits the user's current baby, with the mode fixed at
 * construction. The constructor seeds Baby with a blank record or a copy of the current baby's
 * fields. The view edits Baby, then calls AddBaby or DeleteBaby, which call User methods and
 * report the outcome through IsSucc and MessagingCenter messages. In add mode, and after a delete,
 * the story player is reloaded afterwards.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.Helpers;
using BraroNo.Models;
using StoryPlayer.Core;
using Xamarin;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class BabyInfoViewModel : BaseViewModel
    {
        bool _isStatusVisible;
        public bool IsStatusVisible
        {
            get
            {
                return _isStatusVisible;
            }

            set
            {
                if (_isStatusVisible == value)
                    return;

                _isStatusVisible = value;
                OnPropertyChanged("IsStatusVisible");
            }
        }

        string _status;
        public string Status
        {
            get
            {
                return _status;
            }

            set
            {
                if (string.Equals(_status, value, StringComparison.Ordinal))
                    return;

                _status = value;
                OnPropertyChanged("Status");
            }
        }

        bool _isSucc;
        public bool IsSucc
        {
            get
            {
                return _isSucc;
            }

            set
            {
                if (_isSucc == value)
                    return;

                _isSucc = value;
                OnPropertyChanged("IsSucc");
            }
        }

        bool _isModifyMode;
        public bool IsModifyMode
        {
            get { return _isModifyMode; }
            set
            {
                if (_isModifyMode == value)
                    return;

                _isModifyMode = value;
                // Title is derived from this flag, so its change is raised here too; without it a
                // bound title would keep the old text.
                OnPropertyChanged("Title");
                OnPropertyChanged("IsModifyMode");
            }
        }

        public string Title
        {
            get
            {
                if (IsModifyMode)
                    return "修改宝宝信息";
                return "添加宝宝";
            }
        }

        public bool IsFirstBaby
        {
            get
            {
                // True only when the user holds exactly one baby and that baby's name is empty.
                return _user.Babies.Count == 1 && _user.Babies[0].Name == "";
            }
        }

        readonly Foundation _fd;
        readonly User _user;
        BabyInfo _baby;

        public BabyInfo Baby
        {
            get { return _baby; }
            set
            {
                if (Equals(_baby, value))
                    return;

                _baby = value;
                OnPropertyChanged("Baby");
            }
        }

        public BabyInfoViewModel(bool isModifyMode = false, Foundation fd = null)
        {
            _fd = fd;
            if (fd != null)
                _user = fd.Session.User;
            IsModifyMode = isModifyMode;
            // Looked up in both modes but used only in modify mode: it is the baby whose BabyId
            // equals the account's CurrentBabyId.
            var baby = _user.Babies.FirstOrDefault(arg => arg.BabyId == _user.Account.CurrentBabyId);
            // Modify mode builds a new BabyInfo from the current baby's fields, so edits in the
            // form change Baby without touching the stored baby object until AddBaby saves them.
            // Add mode starts from the date picker's not-set marker and an unset gender.
            Baby = !isModifyMode ? new BabyInfo
            {
                Birthday = CustomDatePicker.MagicNotSetDate,
                Gender = GenderType.notset
            } : new BabyInfo
            {
                Name = baby.Name,
                Birthday = baby.Birthday,
                Gender = baby.Gender,
                Languages = baby.Languages
            };
        }

        /// <summary>
        /// mergeFirst writes the form into the current baby through EditCurrentBaby instead of
        /// adding one, yet it is still announced as AddBaby and followed by a reload like an add.
        /// Only the plain add path stops the player first and sets IsSucc itself, since the result
        /// of AddBabyAndSetCurrent is not used.
        /// </summary>
        public async void AddBaby(bool mergeFirst)
        {
            try
            {
                if (IsModifyMode)
                {
                    IsSucc = await _user.EditCurrentBaby(Baby.Name, Baby.Birthday, Baby.Gender, RpcHelper.ConvertLanguagesStrToArray(Baby.Languages));
                }
                else
                {
                    if (mergeFirst)
                    {
                        IsSucc = await _user.EditCurrentBaby(Baby.Name, Baby.Birthday, Baby.Gender, RpcHelper.ConvertLanguagesStrToArray(Baby.Languages));
                    }
                    else
                    {
                        await _fd.StoryPlayer.Stop();
                        await _user.AddBabyAndSetCurrent(Baby.Name, Baby.Birthday, Baby.Gender, RpcHelper.ConvertLanguagesStrToArray(Baby.Languages));
                        IsSucc = true;
                    }
                }
            }
            catch (RpcException e)
            {
                Insights.Report(e);
                IsSucc = false;
                SendRpcErrorSig(this, "添加宝宝出错。" + e.Message);
            }
            catch (User.TooManyBabies)
            {
                MessagingCenter.Send(this, "TooManyBabies");
                // Returning here skips the result message and the player reload, so TooManyBabies
                // is the only message the view receives.
                return;
            }

            MessagingCenter.Send(this, IsModifyMode ? "EditBaby" : "AddBaby", IsSucc);
            if (!IsModifyMode)
            {
                await _fd.StoryPlayer.ReloadAndPlay();
            }
        }

        /// <summary>
        /// Unlike AddBaby, an RPC failure is not reported to Insights, and the EditBaby message and
        /// player reload follow whether or not the delete succeeded.
        /// </summary>
        public async Task DeleteBaby()
        {
            try
            {
                IsSucc = await _user.DeleteCurrentBaby();
            }
            catch (RpcException e)
            {
                IsSucc = false;
                SendRpcErrorSig(this, "删除宝宝出错。" + e.Message);
            }

            MessagingCenter.Send(this, "EditBaby", IsSucc);
            await _fd.StoryPlayer.ReloadAndPlay();
        }

        public void EnableStatus(string message)
        {
            IsStatusVisible = true;
            Status = message ?? "操作不成功";
        }

        public void DisbaleStatus()
        {
            // Only hides the line; Status keeps its last text.
            IsStatusVisible = false;
        }
    }
}
