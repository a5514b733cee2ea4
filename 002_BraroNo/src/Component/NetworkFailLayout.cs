/*
 * Shows a network-error label with a retry button, both centred in a stack, and exposes the
 * button's command as RetryCommand.
 */
using BraroNo.Helpers;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class NetworkFailLayout : StackLayout
	{
		/// <summary>
		/// Reads and writes the button's own Command, so no separate field holds it; setting the
		/// same command again raises no notification.
		/// </summary>
		public ICommand RetryCommand
		{
			get
			{
				return _retryButton.Command;
			}

			set
			{
				if (Object.Equals(RetryCommand, value))
					return;
				_retryButton.Command = value;
				OnPropertyChanged("RetryCommand");
			}
		}

		Button _retryButton;

		public NetworkFailLayout()
		{
			var networkFailLabel = new Label { Text = "网络错误", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
			_retryButton = new Button { Text = "重试", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };

			Children.Add(networkFailLabel);
			Children.Add(_retryButton);
		}
	}
}
