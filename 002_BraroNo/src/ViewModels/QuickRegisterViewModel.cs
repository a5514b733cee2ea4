/*
 * Backs a registration form in which the name is checked with the server and the password pair is
 * checked locally. IsValidUserName asks whether the name is free and records the answer in
 * IsNameAvailable, NameErrorMessage and IsNameChecked. UserNameErr and PwdErr turn those states
 * and the typed fields into messages. CanRegister gates RegCommand, which sends the name and
 * password through CompleteNamePwd and publishes the outcome through MessagingCenter. Every setter
 * raises the notices of the derived properties that read it.
 */
using Xamarin.Forms;
using BraroNo.Helpers;
using BraroNo.Models;
using StoryPlayer.Core;
using System;

namespace BraroNo.ViewModels
{
    public class QuickRegisterViewModel : BaseViewModel
    {
        private readonly User _user;
        /// <summary>
        /// Both minimums are compared against string.Length, which counts UTF-16 characters.
        /// </summary>
        private const int UsernameMinLen = 4;
        private const int PwdMinLen = 6;

        private string _username;
        public string UserName
        {
            get { return _username; }
            set
            {
                if (string.Equals(_username, value, StringComparison.Ordinal)) return;
                _username = value;
                // Changing the name does not clear IsNameChecked, so an earlier check result stays
                // until SetNameUnChecked or IsValidUserName resets it.
                OnPropertyChanged(nameof(UserNameErr));
                OnPropertyChanged();
            }
        }

        private bool _isNameAvailable;
        private bool IsNameAvailable
        {
            get { return _isNameAvailable; }
            set
            {
                if (_isNameAvailable == value) return;
                _isNameAvailable = value;
                OnPropertyChanged(nameof(UserNameErr));
                OnPropertyChanged(nameof(CanRegister));
                OnPropertyChanged();
            }
        }

        private string _checkNameErrMsg;
        private string NameErrorMessage
        {
            get { return _checkNameErrMsg; }
            set
            {
                if (string.Equals(_checkNameErrMsg, value, StringComparison.Ordinal)) return;
                _checkNameErrMsg = value;
                OnPropertyChanged(nameof(UserNameErr));
                OnPropertyChanged();
            }
        }

        private bool _isNameChecked;
        private bool IsNameChecked
        {
            get { return _isNameChecked; }
            set
            {
                if (_isNameChecked == value) return;
                _isNameChecked = value;
                OnPropertyChanged(nameof(UserNameErr));
                OnPropertyChanged(nameof(CanRegister));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Drops the earlier check result. UserNameErr then stops showing it, and CanRegister stays
        /// false until IsValidUserName runs again.
        /// </summary>
        public void SetNameUnChecked()
        {
            IsNameChecked = false;
        }

        private string _pwd;
        public string Pwd
        {
            get { return _pwd; }
            set
            {
                if (string.Equals(_pwd, value, StringComparison.Ordinal)) return;
                _pwd = value;
                OnPropertyChanged(nameof(PwdErr));
                OnPropertyChanged(nameof(CanRegister));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts false so an untouched form shows no empty-field errors. It turns true the first
        /// time CanRegister is read and is never set back.
        /// </summary>
        private bool _isShowNullTips;
        private bool IsShowNullTips
        {
            get { return _isShowNullTips; }
            set
            {
                if (_isShowNullTips == value) return;
                _isShowNullTips = value;
                OnPropertyChanged(nameof(UserNameErr));
                OnPropertyChanged(nameof(PwdErr));
                OnPropertyChanged();
            }
        }

        private string _confirmPwd;
        public string ConfirmPwd
        {
            get { return _confirmPwd; }
            set
            {
                if (string.Equals(_confirmPwd, value, StringComparison.Ordinal)) return;
                _confirmPwd = value;
                OnPropertyChanged(nameof(PwdErr));
                OnPropertyChanged(nameof(CanRegister));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Checks run in order. An empty name shows the empty message only once tips are on. "abc"
        /// gets the length message whether or not it was checked. "abcd" shows nothing until
        /// checked, and then shows either the available message or NameErrorMessage.
        /// </summary>
        public string UserNameErr
        {
            get
            {
                if (string.IsNullOrEmpty(UserName))
                {
                    return IsShowNullTips ? "用户名不能为空" : string.Empty;
                }
                if (UserName.Length < UsernameMinLen)
                {
                    return $"用户名至少需要{UsernameMinLen}位";
                }
                if (!IsNameChecked)
                {
                    return string.Empty;
                }
                else
                {
                    return IsNameAvailable ? "用户名可以使用" : NameErrorMessage;
                }
            }
        }

        public string PwdErr
        {
            get
            {
                // An empty password gets its message only once tips are on. "abc" gets the length
                // message. "abcdef" with "abcdeg" as confirmation gets the mismatch message.
                if (string.IsNullOrEmpty(Pwd) && IsShowNullTips)
                {
                    return "密码不能为空";
                }
                if (!string.IsNullOrEmpty(Pwd) && Pwd.Length < PwdMinLen)
                {
                    return $"密码长度至少需要{PwdMinLen}位";
                }
                return Pwd == ConfirmPwd ? string.Empty : "两次输入的密码不一致";
            }
        }


        public bool CanRegister
        {
            get
            {
                // Reading CanRegister switches on the empty-field messages and raises the
                // UserNameErr and PwdErr notices. After the first read, by a binding or by
                // RegCommand, empty fields show errors.
                IsShowNullTips = true;
                // Requires a checked, available name and a matching password of at least PwdMinLen,
                // as PwdErr reports.
                return IsNameChecked && IsNameAvailable && !string.IsNullOrEmpty(Pwd) && Pwd.Length >= PwdMinLen && Pwd == ConfirmPwd;
            }
        }

        private Command _regCommand;
        public Command RegCommand
        {
            get
            {
                return _regCommand ?? (_regCommand = new Command(async () =>
                {
                    // The IsBusy check ignores repeated taps while a request is running. A failed
                    // CanRegister also turns on the empty-field tips.
                    if (!CanRegister || IsBusy)
                    {
                        return;
                    }
                    bool isSucc = false;
                    try
                    {
                        IsBusy = true;
                        // "RegisterIndicator" is sent before the request starts.
                        MessagingCenter.Send(this, "RegisterIndicator");
                        isSucc = await _user.CompleteNamePwd(UserName, Pwd);
                    }
                    catch (AppLevelRpcException ex)
                    {
                        // Application-level errors show the server's own message. Connection and
                        // timeout errors share one network message. Other exceptions are not
                        // caught here.
                        SendRpcErrorSig(this, ex.Message);
                    }
                    catch (ConnectRpcException)
                    {
                        SendRpcErrorSig(this, "网络异常,请重试");
                    }
                    catch (TimeoutRpcException)
                    {
                        SendRpcErrorSig(this, "网络异常,请重试");
                    }
                    finally
                    {
                        // IsBusy is cleared on every path, so the command can be used again after
                        // a failure.
                        IsBusy = false;
                    }
                    // Sent after every handled attempt. isSucc is false when an error was caught
                    // or CompleteNamePwd returned false.
                    MessagingCenter.Send(this, "QuickRegister", isSucc);
                }));
            }
        }

        /// <summary>
        /// Does nothing for an empty name. Otherwise it saves the name, marks the state unchecked
        /// and unavailable while the request runs, then sets availability from the server. A taken
        /// name gets the occupied message.
        /// </summary>
        public async void IsValidUserName()
        {
            if (string.IsNullOrEmpty(UserName))
            {
                return;
            }
            var name = UserName;
            IsNameChecked = false;
            IsNameAvailable = false;
            try
            {
                IsNameAvailable = await _user.IsUserNameAvailable(UserName);
                if (!IsNameAvailable)
                {
                    NameErrorMessage = "用户名已被占用";
                }
            }
            catch (AppLevelRpcException ex)
            {
                // For a server-side invalid name, the base message gets a clause for an all-digit
                // name and another for a space. "1234" gets the digits clause, and "12 34" gets
                // only the space clause, because the space is not a digit.
                if (ex.Code == AppLevelRpcException.ErrorCode.InvalidUserName)
                {
                    bool numOnlyName = true;
                    foreach (char c in UserName)
                    {
                        if (!char.IsDigit(c))
                        {
                            numOnlyName = false;
                            break;
                        }
                    }
                    NameErrorMessage = "用户名非法";
                    if (numOnlyName)
                    {
                        NameErrorMessage += ",用户名全为数字";
                    }
                    if (UserName.Contains(" "))
                    {
                        NameErrorMessage += ",用户名含有空格";
                    }
                }
                else
                {
                    NameErrorMessage = ex.Message;
                }
            }
            catch (RpcException)
            {
                // On other RPC failures a network message is sent and IsNameAvailable stays false.
                SendRpcErrorSig(this, "网络异常");
            }
            // Marked checked on every path except uncaught exceptions, so the result or error
            // message is shown; but only while the name is still the one sent, so a result for an
            // earlier name never passes for an edited one.
            IsNameChecked = name == UserName;
        }
        public QuickRegisterViewModel(Foundation fd)
        {
            _user = fd.Session.User;
        }
    }
}
