/*
 * Login page whose entries and button bind to a LoginViewModel. The view model reports the outcome
 * through a "Login" message, which the page hears only while it is on screen. On success the page
 * pushes the supplied next page and drops itself, or pops back when no next page was given.
 * LoginEvent is raised for every outcome, and the toolbar swaps this page for the registration
 * page, handing the same next page along.
 */
using System;
using Xamarin.Forms;
using BraroNo.ViewModels;
using BraroNo.Component;

namespace BraroNo.Views
{
	public class LoginView : BaseView
	{
		public class LoginRet : EventArgs
		{
			public bool IsLoginSuccess { get; set; }
		}

		/// <summary>
		/// Handlers receive EventArgs, so they cast to LoginRet to read the result.
		/// </summary>
		public delegate void LoginEventHandler(object sender, EventArgs e);
		public event LoginEventHandler LoginEvent;
		protected virtual void OnLoginEvent(bool isLoginSuccess)
		{
			// Copying the delegate first keeps a concurrent unsubscribe from nulling it between
			// the check and the call.
			LoginEventHandler h = LoginEvent;
			LoginRet r = new LoginRet() { IsLoginSuccess = isLoginSuccess };
			if (h != null)
			{
				h(this, r);
			}
		}

		private readonly Page _nextPage;
		public LoginView(Foundation fd, Page nextPage = null)
		{
			_nextPage = nextPage;
			//
			// ViewModel
			//
			LoginViewModel viewModel = new LoginViewModel(fd);
			BindingContext = viewModel;

			Title = "个人登录";
			SetToolBarItem("注册", async () =>
				{
					await SafePushAsync(new QuickRegisterView(fd, _nextPage));
					// Removing the page after the push replaces it in the stack instead of leaving
					// it underneath.
					Navigation.RemovePage(this);
				});
			BackgroundColor = Xamarin.Forms.Color.White;

			CustomEntry strEntry = new CustomEntry() { Placeholder="请输入用户名" };
			strEntry.SetBinding(Entry.TextProperty, "UserName");
			CustomEntry ctEntry = new CustomEntry() { IsPassword = true, Placeholder="请输入密码" };
			ctEntry.SetBinding(Entry.TextProperty, "Passwd");

			Label loginFail = new Label() { Text="登录失败", TextColor=Color.Red, IsVisible=false, 
				XAlign=TextAlignment.Center};
			loginFail.SetBinding(Label.IsVisibleProperty, "IsLoginFail");
			Button bt = new Button() { Text="登录" };
			bt.Style = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["MainColorBackground"];
			bt.TextColor = Color.White;
			bt.Command = viewModel.LoginCommand;
			bt.BorderRadius = 3;
			int btnmarginTop = 6;
			var ContentScale_X = (double)App.Current.Resources["ContentScaleX"];
			var ContentScale_Y = (double)App.Current.Resources["ContentScaleY"];
			// With both scales at 1 the top padding is 104, which together with the outer stack's
			// spacing of 6 leaves 110 above the button.
			var btnStack = new StackLayout()
			{
				Children={bt},
				Padding = new Thickness((double)154 * ContentScale_X, (double)110 * ContentScale_Y - btnmarginTop, (double)154 * ContentScale_X, 0)
			};

			var stackBounding = new StackLayout()
			{
				Children={strEntry, ctEntry, btnStack},
				Padding = new Thickness(0, btnmarginTop, 0, 0), 
				Spacing = btnmarginTop
			};
			Content = stackBounding;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Because the page subscribes here and unsubscribes in OnDisappearing, a login result
			// that arrives while another page covers this one is not handled.
			MessagingCenter.Subscribe<LoginViewModel, bool>(this, "Login", async (LoginViewModel sender, bool arg) =>
				{
					OnLoginEvent(arg);
					if (arg)
					{
						if (_nextPage != null)
						{
							await SafePushAsync(_nextPage);
							// Removed after navigating so that Back never returns to the login
							// screen (the pop below takes it off by itself).
							Navigation.RemovePage(this);
						}
						else
						{
							await Navigation.PopAsync();
						}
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
