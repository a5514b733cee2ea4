/*
 * Builds a modal feedback form in code. It has a title bar, a busy indicator, a retry layout with
 * an exit button, contact and content editors, and submit and cancel buttons. All of them bind to
 * a UserFeedbackViewModel set as BindingContext. Visibility is driven entirely by bindings: the
 * editors and button row follow IsFree, the retry and exit parts follow IsLoadFail, and the
 * indicator follows IsBusy. Each appearance calls Init and then LoadFeedbackBackThread, which the
 * retry command also calls. One close command serves cancel, exit, a successful submit and, on
 * Android, the outer layout.
 */
using System;
using BraroNo.Component;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
	class UserFeedbackPage : ModalPage
	{
		/// <summary>
		/// Reads BindingContext through an "as" cast, so it yields null if the context holds
		/// another type. The setter skips unchanged values and raises "ViewModel".
		/// </summary>
		UserFeedbackViewModel ViewModel
		{
			get
			{
				return BindingContext as UserFeedbackViewModel;
			}
			set
			{
				if (object.Equals(ViewModel, value))
				{
					return;
				}
				BindingContext = value;
				OnPropertyChanged("ViewModel");
			}
		}

		public UserFeedbackPage()
		{
			HadAddToolBarList = true;
			BackgroundColor = new Color(0, 0, 0, 0.5);
			BackgroupImagePath = "UniversalPage.jpg";
			var paddingScaleY = (double)Application.Current.Resources["PaddingScaleY"];
			var paddingScaleX = (double)Application.Current.Resources["PaddingScaleX"];
			ViewModel = new UserFeedbackViewModel(null);

			var titleLabel = new Label
			{
				Style = (Style)Application.Current.Resources["InvertTitleStyle"],
				Text = "信息反馈",
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			var titleLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				BackgroundColor = Color.FromHex("35dadb"),
				Padding = new Thickness(10, 5)
			};
			titleLayout.Children.Add(titleLabel);

			var contactEditor = new CustomEditor
			{
				Placeholder = "Email 或 QQ号",
				Style = (Style)Application.Current.Resources["EditorStyle"],
				TextColor = Color.FromHex("#666"),
				BackgroundColor = Color.FromHex("#f5f5f5")
			};
			// Two-way editing depends on the view model exposing FeedbackContact, and
			// FeedbackContent below.
			contactEditor.SetBinding(Editor.TextProperty, "FeedbackContact");

			var contentEditor = new CustomEditor
			{
				Placeholder = "亲，您对我们的App有什么意见都可以写下来喔",
				HeightRequest = 100,
				Style = (Style)Application.Current.Resources["EditorStyle"],
				VerticalOptions = LayoutOptions.EndAndExpand,
				TextColor = Color.FromHex("#666"),
				BackgroundColor = Color.White
			};
			contentEditor.SetBinding(Editor.TextProperty, "FeedbackContent");

			var submitButton = GenCustomButton("提交");
			var cancelButton = GenCustomButton("取消");
			var buttonLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Padding = new Thickness(0, 8),
				Spacing = 30
			};
			buttonLayout.Children.Add(submitButton);
			buttonLayout.Children.Add(cancelButton);

			var exitButton = GenCustomButton("退出");
			// On Android the 25×80 button becomes 37.5×120. On iOS the scaled 17.5×56 becomes
			// 26.25×84.
			exitButton.HeightRequest *= 1.5;
			exitButton.WidthRequest *= 1.5;
			var exitLayout = new StackLayout
			{
				Padding = new Thickness(0, 10),
				VerticalOptions = LayoutOptions.EndAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			exitLayout.Children.Add(exitButton);

			var indicator = new ActivityIndicator();
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
			indicator.SetBinding(IsVisibleProperty, "IsBusy");

			var networkFailLayout = new NetworkFailLayout();
			networkFailLayout.RetryCommand = new Command(async () =>
			{
				await ViewModel.LoadFeedbackBackThread();
			});
			// IsEnabled is bound together with IsVisible, so the retry layout takes no input while
			// it is hidden.
			networkFailLayout.SetBinding(IsEnabledProperty, "IsLoadFail");
			networkFailLayout.SetBinding(IsVisibleProperty, "IsLoadFail");
			exitLayout.SetBinding(IsVisibleProperty, "IsLoadFail");
			contactEditor.SetBinding(IsVisibleProperty, "IsFree");
			contentEditor.SetBinding(IsVisibleProperty, "IsFree");
			buttonLayout.SetBinding(IsVisibleProperty, "IsFree");

			var mainLayout = new StackLayout
			{
				BackgroundColor = Color.FromHex("f5f5f5"),
				Spacing = 0,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			mainLayout.Children.Add(titleLayout);
			mainLayout.Children.Add(indicator);
			mainLayout.Children.Add(networkFailLayout);
			mainLayout.Children.Add(exitLayout);
			mainLayout.Children.Add(contactEditor);
			mainLayout.Children.Add(contentEditor);
			mainLayout.Children.Add(buttonLayout);

			var pageLayout = new StackLayoutButton
			{
				Padding = new Thickness(40, 0)
			};
			pageLayout.Children.Add(mainLayout);
			// Half-transparent black on iOS, fully transparent on every other platform.
			pageLayout.BackgroundColor = new Color(0, 0, 0, Device.RuntimePlatform == Device.iOS ? 0.5 : 0);

			// Android pops the modal through SafePopModalAsync with animation, and every other
			// platform calls Close.
			var closeCommand = new Command(async () =>
			{
				if (Device.RuntimePlatform == Device.Android)
				{
					await SafePopModalAsync(true);
				}
				else
				{
					await Close();
				}
			});

			submitButton.Command = new Command(async () =>
			{
				// Empty content is rejected with an alert before anything is sent.
				if (ViewModel.IsContentEmpty())
				{
					await DisplayAlert("温馨提醒", "亲，反馈内容不能为空喔~", "确定");
					return;
				}
				bool result = await ViewModel.SendFeedback();
				await DisplayAlert("反馈结果", result ? "反馈成功，很感谢您的宝贵意见" : "反馈失败,请确定您的网络连接", "确定");
				// Only a successful send closes the page and clears the content, so after a
				// failure the text stays for another try.
				if (result)
				{
					closeCommand.Execute(null);
					ViewModel.FeedbackContent = "";
				}
			});

			// Only on Android does the outer layout also get the close command.
			if (Device.RuntimePlatform == Device.Android)
			{
				pageLayout.Command = closeCommand;
			}
			cancelButton.Command = closeCommand;
			exitButton.Command = closeCommand;
			Content = new ScrollView { Content = pageLayout };
		}

		/// <summary>
		/// Sizes scale by 0.7 on iOS and 1 elsewhere. On iOS that gives height 17.5, width 56, font
		/// 8.4 and vertical padding 3.5.
		/// </summary>
		CustomButton GenCustomButton(string text)
		{
			float scale = 1f;
			if (Device.RuntimePlatform == Device.iOS)
			{
				scale = 0.7f;
			}
			return new CustomButton
			{
				Text = text,
				Style = (Style)Application.Current.Resources["MainColorBackground"],
				TextColor = Color.White,
				BorderRadius = 3,
				HeightRequest = scale * 25f,
				WidthRequest = scale * 80f,
				FontSize = scale * 12f,
				Padding = new Thickness(0, 5f * scale)
			};
		}

		/// <summary>
		/// Init runs before base.OnAppearing, and feedback is reloaded on every appearance. Being
		/// async void, the load is not awaited by the caller.
		/// </summary>
		protected override async void OnAppearing()
		{
			ViewModel.Init();
			base.OnAppearing();
			await ViewModel.LoadFeedbackBackThread();
		}
	}
}
