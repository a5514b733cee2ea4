/*
 * Button with a bindable image Source. SendClicked runs Command with CommandParameter and then
 * raises Clicked; Command.Execute is called without a CanExecute check.
 */
using System;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class ImageButton : Button
	{
		public static readonly BindableProperty SourceProperty =
		  BindableProperty.Create<ImageButton, ImageSource>(p => p.Source, default(ImageSource), BindingMode.OneWay);

		public ImageSource Source
		{
			get { return (ImageSource)GetValue(SourceProperty); }
			set
			{
				if (Equals(Source, value))
					return;
				SetValue(SourceProperty, value);
				OnPropertyChanged();
			}
		}

		public event EventHandler Clicked;

		public void SendClicked()
		{
			Command?.Execute(CommandParameter);
			Clicked?.Invoke(this, EventArgs.Empty);
		}

	}
}
