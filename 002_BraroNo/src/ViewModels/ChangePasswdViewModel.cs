/*
 * Checks a change-password form and submits it. The three input properties feed two derived
 * properties: PwdErr gives the first problem as a message, and CanSave says whether saving is
 * allowed. Because of this, each setter also raises change notification for PwdErr and CanSave.
 * SavePwd sends the change through the session user and reports a wrong old password in
 * SavePwdErr.
 */
using System;
using System.Threading.Tasks;
using BraroNo.Models;
using StoryPlayer.Core;

namespace BraroNo.ViewModels
{
    public class ChangePasswdViewModel : BaseViewModel
    {
        /// <summary>
        /// Taken from the session when the view model is built; a later session user is not picked
        /// up.
        /// </summary>
        private readonly User _user;
        private string _oldPwd;
        private string _newPwd;
        private string _confirmPwd;
        /// <summary>
        /// Minimum length, in characters, for both the old and the new password.
        /// </summary>
        private const int PwdLen = 6;
        private string _savePwdErr;

        public string OldPwd
        {
            get
            {
                return _oldPwd;
            }

            set
            {
                // Ordinal comparison, so a change that only differs in case still counts as a
                // change.
                if (string.Equals(_oldPwd, value, StringComparison.Ordinal))
                {
                    return;
                }

                _oldPwd = value;
                OnPropertyChanged(nameof(PwdErr));
                // PwdErr and CanSave are computed from the inputs and have no setters, so they
                // must be announced here too.
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(OldPwd));
            }
        }

        public string NewPwd
        {
            get
            {
                return _newPwd;
            }

            set
            {
                if (string.Equals(_newPwd, value, StringComparison.Ordinal))
                {
                    return;
                }

                _newPwd = value;
                OnPropertyChanged(nameof(PwdErr));
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(NewPwd));
            }
        }

        public string ConfirmPwd
        {
            get
            {
                return _confirmPwd;
            }

            set
            {
                if (string.Equals(_confirmPwd, value, StringComparison.Ordinal))
                {
                    return;
                }

                _confirmPwd = value;
                OnPropertyChanged(nameof(PwdErr));
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(ConfirmPwd));
            }
        }

        /// <summary>
        /// The checks run in order and only the first failure is reported. For example, old
        /// "abcdef" with new "12345" passes the old-password checks and stops at the new-password
        /// length message. The result is an empty string only when every check passes.
        /// </summary>
        public string PwdErr
        {
            get
            {
                var errInfo = "";

                if (string.IsNullOrEmpty(OldPwd))
                {
                    errInfo = "原密码不能为空";
                }
                else if (OldPwd.Length < PwdLen)
                {
                    errInfo = "原密码长度应大于6位";
                }
                else if (string.IsNullOrEmpty(NewPwd))
                {
                    errInfo = "密码不能为空";
                }
                else if (!string.IsNullOrEmpty(NewPwd) && NewPwd.Length < PwdLen)
                {
                    errInfo = "新密码长度应大于6位";
                }
                else if (NewPwd != ConfirmPwd)
                {
                    errInfo = "两次输入的密码不一致";
                }

                return errInfo;
            }
        }

        public bool CanSave
        {
            get
            {
                // Holds exactly the conditions under which PwdErr is empty. A null ConfirmPwd with
                // a valid NewPwd fails the equality check.
                return !string.IsNullOrEmpty(OldPwd) && OldPwd.Length >= PwdLen
                    && !string.IsNullOrEmpty(NewPwd) && NewPwd.Length >= PwdLen
                    && NewPwd == ConfirmPwd;
            }
        }

        public string SavePwdErr
        {
            get
            {
                return _savePwdErr;
            }

            set
            {
                if (string.Equals(_savePwdErr, value, StringComparison.Ordinal))
                {
                    return;
                }

                _savePwdErr = value;
                OnPropertyChanged(nameof(SavePwdErr));
            }
        }

        /// <summary>
        /// Returns true on success. A wrong old password is shown inline; an RPC failure raises the
        /// shared error signal and clears the inline message. Any other exception is not caught
        /// here and reaches the caller.
        /// </summary>
        public async Task<bool> SavePwd()
        {
            try
            {
                await _user.ChangePasswd(OldPwd, NewPwd);
                return true;
            }
            catch (Helpers.WrongPassword)
            {
                SavePwdErr = "原密码错误";
                return false;
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "修改密码失败");
                // Clears any earlier wrong-password text so that it does not stay next to the
                // general error.
                SavePwdErr = "";
                return false;
            }
        }

        public ChangePasswdViewModel(Foundation fd)
        {
            _user = fd.Session.User;
        }
    }
}
