/*
 * Builds a page that shows either a login form or a quick-registration form, each bound to its own
 * view model, and lets the user switch between them with a toolbar item that rebuilds the content
 * in place. Results come back through MessagingCenter. Registration messages are subscribed once
 * in the constructor and filtered to this page's current QuickRegisterViewModel, while login
 * results are subscribed only while the page is showing. On success the page either goes back (to
 * the root after registering, one page after login) or pushes the page given to the constructor
 * and removes itself from the stack. Every login result, success or failure, is also raised to
 * LoginEvent handlers.
 */
using System;
using BraroNo.Utils;
using BraroNo.ViewModels;
using Xamarin.Forms;
using ToolbarItem=Xamarin.Forms.ToolbarItem;

namespace BraroNo.Views
{
    class RegisterAndLoginView : BaseView
    {
        /// <summary>
        /// Created on first use by IndiLoadingView; shown as a modal while registering and
        /// dismissed when the result message arrives.
        /// </summary>
        private IndicatorLoadingView _indiLoadingView;
        /// <summary>
        /// Page to continue to after a successful register or login; null means go back down the
        /// navigation stack instead.
        /// </summary>
        private readonly Page _nextPage;
        // The registration form's view model: the one sender whose registration messages this
        // page handles.
        private QuickRegisterViewModel _registerViewModel;
        /// <summary>
        /// Raised for each Login message, before any navigation, with a LoginRet carrying the
        /// outcome.
        /// </summary>
        public event LoginEventHandler LoginEvent;
        private IndicatorLoadingView IndiLoadingView
        {
            // The indicator is built once and reused, taking the BindingContext set at that
            // moment, so it keeps the view model that was current when it was first shown even if
            // the form is rebuilt later.
            get { return _indiLoadingView ?? (_indiLoadingView = new IndicatorLoadingView("正在注册中...") {BindingContext = BindingContext}); }
        }

        /// <summary>
        /// Handlers receive the LoginRet typed as EventArgs and must cast it to read
        /// IsLoginSuccess.
        /// </summary>
        protected virtual void OnLoginEvent(bool isLoginSuccess)
        {
            LoginEvent?.Invoke(this, new LoginRet() {IsLoginSuccess = isLoginSuccess});
        }


        /// <summary>
        /// bRegister picks the form shown first; the toolbar can switch forms later. Registration
        /// subscriptions are made here and stay for the life of the page.
        /// </summary>
        public RegisterAndLoginView(Foundation fd, bool bRegister = false, Page nextPage = null)
        {
            _nextPage = nextPage;
            if (bRegister)
            {
                GenRegisterView(fd);
            }
            else
            {
                GenLoginView(fd);
            }
            MessageSubscribe();
        }

        public class LoginRet : EventArgs
        {
            public bool IsLoginSuccess { get; set; }
        }

        /// <summary>
        /// Declared with plain EventArgs, so LoginRet reaches handlers only as its base type.
        /// </summary>
        public delegate void LoginEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Removes the two registration subscriptions made in MessageSubscribe; the Login
        /// subscription is removed in OnDisappearing instead.
        /// </summary>
        ~RegisterAndLoginView()
        {
            MessagingCenter.Unsubscribe<QuickRegisterViewModel, bool>(this, "QuickRegister");
            MessagingCenter.Unsubscribe<QuickRegisterViewModel>(this, "RegisterIndicator");
        }

        private void MessageSubscribe()
        {
            MessagingCenter.Subscribe<QuickRegisterViewModel, bool>(this, "QuickRegister", async (sender, arg) =>
            {
                // Only this page's own registration is handled, not another page's heard while
                // this one is covered or after it was left.
                if (sender != _registerViewModel)
                    return;
                // The indicator is dismissed differently by platform: on iOS through its own
                // Close, elsewhere by popping the modal it was pushed as.
                if (Device.RuntimePlatform == Device.iOS)
                    await IndiLoadingView.Close();
                else await SafePopModalAsync(false);
                if (arg) // 注册成功
                {
                    await DisplayAlert("注册成功", "恭喜您注册成功", "确认"); 
                    // With no next page the whole stack is popped to its root. Otherwise the next
                    // page is pushed first and this page removed afterwards, so going back skips
                    // the form.
                    if (_nextPage == null)
                    {
                        await Navigation.PopToRootAsync();
                    }
                    else
                    {
                        await SafePushAsync(_nextPage);
                        Navigation.RemovePage(this); // 移除注册页面
                    }
                }
                else // 否则弹出注册失败，请重试
                {
                    await DisplayAlert("注册失败", "很抱歉，注册失败", "确认");
                }
                // Reset in both outcomes, but only after the alert and any navigation have been
                // awaited, so the view model stays busy until the user dismisses the alert.
                sender.IsBusy = false;
            });
            // Sent by the registration view model to show progress; pushes the indicator modal
            // without animation.
            MessagingCenter.Subscribe<QuickRegisterViewModel>(this, "RegisterIndicator", async (sender) =>
            {
                if (sender != _registerViewModel)
                    return;
                await SafePushModalAsync(IndiLoadingView, false);
            });
        }
        /// <summary>
        /// Replaces the title, toolbar, content and BindingContext with a new
        /// QuickRegisterViewModel and records it in _registerViewModel, so messages from it are the
        /// ones handled. Each switch builds a new view model, so text typed before switching is not
        /// kept.
        /// </summary>
        private void GenRegisterView(Foundation fd)
        {
            var quickRegisterViewModel = _registerViewModel = new QuickRegisterViewModel(fd);
            BindingContext = quickRegisterViewModel;
            Title = "快速注册";
            Action action = () => GenLoginView(fd);
            SetToolBarItem("登录", action);

            ToolbarItems.Clear();
            ToolbarItems.Add(new ToolbarItem("登录", null, action, ToolbarItemOrder.Default, 0));
            BackgroundColor = Color.White;

            // Email Or UserName Entry
            var username = new Component.CustomEntry() { Placeholder = "请输入用户名/电子邮件", HeightRequest = 55 };
            username.SetBinding(Entry.TextProperty, "UserName");
            // The name is checked when the entry loses focus and marked unchecked again when it
            // regains focus.
            username.Unfocused += (s, a) =>
            {
                quickRegisterViewModel.IsValidUserName();
            };
            username.Focused += (s, a) =>
            {
                quickRegisterViewModel.SetNameUnChecked();
            };
            // userName Err Label
            var nameErrLabel = LayoutHelper.GetErrMsgLabel("UserNameErr");


            // 密码
            var pwdEntry = new Component.CustomEntry() { IsPassword = true, Placeholder = "请输入密码", HeightRequest = 55 };
            pwdEntry.SetBinding(Entry.TextProperty, "Pwd");

            // 确认密码
            var confrimEntry = new Component.CustomEntry() { IsPassword = true, Placeholder = "请确认密码", HeightRequest = 55 };
            confrimEntry.SetBinding(Entry.TextProperty, "ConfirmPwd");

            // Pwd Err Label
            var pwdErrLabel = LayoutHelper.GetErrMsgLabel("PwdErr");

            // Register Button
            var regButton = new Button() { Text = "注册", Style = (Style)Application.Current.Resources["MainColorBackground"], TextColor = Color.White, Command = quickRegisterViewModel.RegCommand, BorderRadius = 3 };

            // Example: with ContentScaleX at 0.5 the register button gets 77 units of padding on
            // each side and none above or below.
            int marginH = 6;
            var contentScaleX = (double) Application.Current.Resources["ContentScaleX"];
            var contentScaleY = (double)Application.Current.Resources["ContentScaleY"];
            var loginSubmitFrame = new StackLayout() { Padding = new Thickness(154 * contentScaleX, 0) };
            loginSubmitFrame.Children.Add(regButton);

            var inputFrame = new StackLayout() { Padding = new Thickness(0, marginH, 0, 0), Spacing = marginH};
            inputFrame.Children.Add(username);
            inputFrame.Children.Add(pwdEntry);
            inputFrame.Children.Add(confrimEntry);
            inputFrame.Children.Add(nameErrLabel);
            inputFrame.Children.Add(pwdErrLabel);
            inputFrame.Children.Add(loginSubmitFrame);



            Content = inputFrame;

            // On Android the toolbar items are also placed into the page content by
            // AddToolBarListToContent.
            if (Device.RuntimePlatform == Device.Android)
            {
                AddToolBarListToContent();
            }
        }

        /// <summary>
        /// Builds the login form with a new LoginViewModel; its result comes back through the Login
        /// message subscribed in OnAppearing.
        /// </summary>
        private void GenLoginView(Foundation fd)
        {
            var loginViewModel = new LoginViewModel(fd);
            BindingContext = loginViewModel;
            Title = "个人登录";
            Action action = () => GenRegisterView(fd);
            SetToolBarItem("注册", action);
            ToolbarItems.Clear();
            ToolbarItems.Add(new ToolbarItem("注册", null, action, ToolbarItemOrder.Default, 0));

            BackgroundColor = Color.White;

            // 用户
            var username = new Component.CustomEntry() { Placeholder = "请输入用户名", HeightRequest = 55 };
            username.SetBinding(Entry.TextProperty, "UserName");
            // Focusing either entry clears the login message currently shown.
            username.Focused += (s, a) =>
            {
                loginViewModel.CleanMsg();
            };

            // 密码
            var pwdEntry = new Component.CustomEntry() { IsPassword = true, Placeholder = "请输入密码", HeightRequest = 55 };
            pwdEntry.SetBinding(Entry.TextProperty, "Passwd");
            pwdEntry.Focused += (s, a) =>
            {
                loginViewModel.CleanMsg();
            };
            // 登录Err Label
            var labelLoginErr = LayoutHelper.GetErrMsgLabel("LoginErr");
            labelLoginErr.TextColor = Color.Red;
            labelLoginErr.HorizontalTextAlignment = TextAlignment.Start;

            // 登录按钮
            var loginButton = new Button() { Text = "登录", Style = (Style)Application.Current.Resources["MainColorBackground"], TextColor = Color.White, Command = loginViewModel.LoginCommand, BorderRadius = 3 };

            int marginH = 6;
            var contentScaleX = (double)Application.Current.Resources["ContentScaleX"];
            var contentScaleY = (double)Application.Current.Resources["ContentScaleY"];
            // The top padding subtracts marginH because the outer stack's spacing already adds
            // marginH above this frame. Example: with ContentScaleY at 1 the padding is 64, giving
            // a 70-unit gap.
            var loginSubmitFrame = new StackLayout() { Padding = new Thickness(154 * contentScaleX, 70 * contentScaleY - marginH, 154 * contentScaleX, 0) };
            loginSubmitFrame.Children.Add(loginButton);

            var inputFrame = new StackLayout() { Padding = new Thickness(0, marginH, 0, 0), Spacing = marginH };
            inputFrame.Children.Add(username);
            inputFrame.Children.Add(pwdEntry);
            inputFrame.Children.Add(labelLoginErr);
            inputFrame.Children.Add(loginSubmitFrame);

            Content = inputFrame;

            if (Device.RuntimePlatform == Device.Android)
            {
                AddToolBarListToContent();
            }
        }



        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribed on every appearing and removed on disappearing, so login results are
            // handled only while the page is showing. The sender is not checked, so a Login
            // message from any LoginViewModel counts.
            MessagingCenter.Subscribe<LoginViewModel, bool>(this, "Login", async (sender, arg) =>
            {
                OnLoginEvent(arg);
                // A failed login only raises LoginEvent; the form stays for another try.
                if (!arg)
                {
                    return;
                }
                if (_nextPage == null)
                {
                    // Unlike registration, success without a next page pops just this one page.
                    await Navigation.PopAsync();
                }
                else
                {
                    await SafePushAsync(_nextPage);
                    Navigation.RemovePage(this); // 移除注册页面
                }
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<LoginViewModel, bool>(this, "Login");
        }
    }
}
