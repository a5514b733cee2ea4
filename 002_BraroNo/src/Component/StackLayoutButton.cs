/*
 * StackLayout that acts as a button through bindable Command and CommandParameter properties and a
 * SendClicked method. The class adds no gesture recognizer; SendClicked runs Command with
 * CommandParameter, without checking CanExecute, and then raises Clicked.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class StackLayoutButton:StackLayout
	{
		/// <summary>
		/// The change callback writes the new value back through the CLR setter; since the value is
		/// already stored, that setter's Equals check returns at once, so there is no loop.
		/// </summary>
		public static readonly BindableProperty CommandProperty =
			BindableProperty.Create<StackLayoutButton, ICommand>(p => p.Command, default(ICommand), BindingMode.OneWay,
				propertyChanged: (s, ov, nv) =>
				{
					(s as StackLayoutButton).Command = nv;
				});


		public static readonly BindableProperty CommandParameterProperty =
		BindableProperty.Create<StackLayoutButton, object>(p => p.CommandParameter, default(object), BindingMode.OneWay,
			propertyChanged: (s, ov, nv) =>
			{
				(s as StackLayoutButton).CommandParameter = nv;
			});

		public event EventHandler Clicked;

		public ICommand Command
		{
			get { return (ICommand)GetValue(CommandProperty); }
			set
			{
				if (Equals(Command, value))
					return;
				SetValue(CommandProperty, value);
				OnPropertyChanged();
			}
		}

		public object CommandParameter
		{
			get { return GetValue(CommandParameterProperty); }
			set
			{
				if (Equals(CommandParameter, value))
					return;
				SetValue(CommandParameterProperty, value);
				OnPropertyChanged();
			}
		}

		public void SendClicked()
		{
			Command?.Execute(CommandParameter);
			Clicked?.Invoke(this, EventArgs.Empty);
		}

	}

}
