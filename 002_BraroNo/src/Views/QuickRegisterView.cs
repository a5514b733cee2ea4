/*
 * Registration page bound to a QuickRegisterViewModel. The username is validated when its entry
 * loses focus, and the button's IsEnabled follows the view model's CanRegister. The outcome
 * arrives as a "QuickRegister" message, which the page hears only while it is visible. Success
 * shows an alert and then pushes the supplied next page or returns to the navigation root, while
 * failure only shows an alert.
 */
using System;
using Xamarin.Forms;
using BraroNo.ViewModels;
using BraroNo.Component;

namespace BraroNo.Views
{
	public class QuickRegisterView : BaseView
	{
		private readonly Page _nextPage;
		public QuickRegisterView(Foundation fd, Page nextPage = null)
		{
			_nextPage = nextPage;
			QuickRegisterViewModel viewModel = new QuickRegisterViewModel(fd);
			BindingContext = viewModel;

			Title = "快速注册";
			// Swaps this page for the login page and passes the same next page, so either page can
			// finish the flow.
			SetToolBarItem("登录", async () =>
				{
					await SafePushAsync(new LoginView(fd, _nextPage));
					Navigation.RemovePage(this);
				});
			BackgroundColor = Color.White;

			CustomEntry ctEntry = new CustomEntry() { Placeholder="请输入用户名/电子邮件" };
			ctEntry.SetBinding(Entry.TextProperty, "UserName");
			// Validation runs when the entry loses focus, not on every keystroke, and focusing
			// again marks the name unchecked until the next blur.
			ctEntry.Unfocused += (object s, FocusEventArgs a) => { viewModel.IsValidUserName(); };
			ctEntry.Focused += (object s, FocusEventArgs a) => { viewModel.SetNameUnChecked (); };
			Label usrNameErr = BraroNo.Utils.LayoutHelper.GetErrMsgLabel("UserNameErr");

			CustomEntry pwdEntry = new CustomEntry() { IsPassword = true, Placeholder="请输入密码" };
			pwdEntry.SetBinding(Entry.TextProperty, "Pwd");
			CustomEntry confirmEntry = new CustomEntry() { IsPassword = true, Placeholder="请确认密码"};
			confirmEntry.SetBinding(Entry.TextProperty, "ConfirmPwd");
			Label pwdErr = BraroNo.Utils.LayoutHelper.GetErrMsgLabel("PwdErr");

			//кнопка
			Button button = new Button() { Text="注册" };
			button.Style = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["MainColorBackground"];
			button.TextColor = Color.White;
			button.Command = viewModel.RegCommand;
			button.BorderRadius = 3;
			button.SetBinding(Button.IsEnabledProperty, "CanRegister");

			int btnmarginTop = 6;
			var ContentScale_X = (double)App.Current.Resources["ContentScaleX"];
			var ContentScale_Y = (double)App.Current.Resources["ContentScaleY"];
			// This two-value Thickness puts 154 × ScaleX on the left and right with no vertical
			// padding, unlike the tall top gap on the login page.
			var btnStack = new StackLayout()
			{
				Children = { button },
				Padding = new Thickness((double)154 * ContentScale_X, 0)
			};

			var stackUpper = new StackLayout()
			{
				Children={ctEntry, pwdEntry, confirmEntry, usrNameErr, pwdErr, btnStack},
				Padding = new Thickness(0, btnmarginTop, 0, 0),
				Spacing = btnmarginTop
			};
			Content = stackUpper;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			MessagingCenter.Subscribe<QuickRegisterViewModel, bool>(this, "QuickRegister", async (QuickRegisterViewModel sender, bool arg) =>
				{
					if (arg)
					{
						await DisplayAlert("注册成功", "恭喜您注册成功", "确认");
						if (_nextPage != null)
						{
							await SafePushAsync(_nextPage);
							//
							// 取消本页 (the pop to the root below takes it off by itself)
							//
							Navigation.RemovePage(this);
						}
						else
						{
							// With no next page, the page goes to the root rather than one step
							// back, so no sign-up screens remain above the root.
							await Navigation.PopToRootAsync();
						}
					}
					else
					{
						await DisplayAlert("注册失败", "很抱歉，注册失败", "确认");
					}
				});
		}
		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			MessagingCenter.Unsubscribe<QuickRegisterViewModel, bool>(this, "QuickRegister");
		}
	}
}
