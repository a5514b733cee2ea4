/*
 * Drives the login form. It holds the entered user name and password, derives the error text the
 * form shows, and runs the login through LoginCommand. The command stops the story player, calls
 * User.Login and broadcasts the result as a "Login" message. On success it reloads and loops
 * playback. Exceptions become LoginFailError text by type, and LoginErr combines that text with
 * local user-name checks.
 */
using System;
using BraroNo.Helpers;
using StoryPlayer.Core;
using Xamarin.Forms;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private readonly User _user;
        private readonly Foundation _fd;

        private string _username;
        private string _passwd;
        private string _loginfailerr;

        /// <summary>
        /// Starts true in the constructor, so IsLoginFail is false before any attempt.
        /// </summary>
        public bool IsLoginSucc;
        private const int UsernameMinLen = 4;

        public string UserName
        {
            get { return _username; }
            set
            {
                if (string.Equals(_username, value, StringComparison.Ordinal))
                {
                    return;
                }

                _username = value;
                // LoginErr is computed from UserName, so a name change must also refresh it.
                OnPropertyChanged("LoginErr");
                OnPropertyChanged("UserName");
            }
        }

        public string Passwd
        {
            get { return _passwd; }
            set
            {
                if (string.Equals(_passwd, value, StringComparison.Ordinal))
                {
                    return;
                }

                _passwd = value;
                OnPropertyChanged("Passwd");
            }
        }

        public string LoginFailError
        {
            get { return _loginfailerr; }
            set
            {
                if (string.Equals(_loginfailerr, value, StringComparison.Ordinal))
                {
                    return;
                }

                _loginfailerr = value;
                OnPropertyChanged("LoginErr");
                OnPropertyChanged("LoginFailError");
            }
        }


        /// <summary>
        /// Set at the first login attempt, so an empty user name is reported only after the user
        /// has tried to log in.
        /// </summary>
        private bool IsShowNullTips;

        public bool IsLoginFail => !IsLoginSucc;

        /// <summary>
        /// Precedence is empty name, then short name, then LoginFailError. "abc" gives the
        /// four-character message whatever LoginFailError holds; "abcd" shows LoginFailError.
        /// </summary>
        public string LoginErr
        {
            get
            {
                if (string.IsNullOrEmpty(UserName))
                {
                    return IsShowNullTips ? "用户名不能为空" : string.Empty;
                }
                if (UserName.Length < UsernameMinLen)
                {
                    return "用户名至少需要4位";
                }
                return LoginFailError;
            }
        }

        private bool IsCheckUser;

        private Command _loginCommand;

        public Command LoginCommand
        {
            get
            {
                // Created on first access and cached, so bindings always receive the same Command
                // instance.
                return _loginCommand ?? (_loginCommand = new Command(async () =>
                {
                    try
                    {
                        IsShowNullTips = true;
                        // Playback is stopped before the login call and, only on success, reloaded
                        // and set looping.
                        await _fd.StoryPlayer.Stop();
                        IsLoginSucc = await _user.Login(UserName, Passwd);
                        // Sent for both outcomes, with the bool as payload; if Login throws, no
                        // message is sent.
                        MessagingCenter.Send(this, "Login", IsLoginSucc);

                        if (IsLoginSucc)
                        {
                            await _fd.StoryPlayer.ReloadAndPlay();
                            await _fd.StoryPlayer.Loop(null, true);
                        }
                    }
                    catch (ArgumentNullException ae) when (ae.ParamName == "uname" || ae.ParamName == "pwd")
                    {
                        // The when filter admits only the two parameter names, so any other
                        // ArgumentNullException falls through to the general handler below.
                        if (ae.ParamName == "uname")
                        {
                            LoginFailError = "用户名不能为空";
                            return;
                        }

                        if (ae.ParamName == "pwd")
                        {
                            LoginFailError = "密码不能为空";
                        }
                    }
                    catch (AppLevelRpcException app)
                    {
                        // Application-level RPC failures show the exception's own message instead
                        // of the generic text.
                        LoginFailError = app.Message;
                    }
                    catch (RpcException)
                    {
                        LoginFailError = "登录出错";
                    }
                    catch (KeyMsgException)
                    {
                        LoginFailError = "登录出错";
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // OperationCanceledException is excluded by the filter and so propagates
                        // out of the command delegate.
                        LoginFailError = "登录出错";
                    }
                }));
            }
        }

        public void CleanMsg()
        {
            // Also refreshes LoginErr through the LoginFailError setter.
            LoginFailError = string.Empty;
        }

        public LoginViewModel(Foundation fd)
        {
            _fd = fd;
            // The User is read from the session once; later logins go through this same object.
            _user = fd.Session.User;
            IsLoginSucc = true;
        }
    }
}
