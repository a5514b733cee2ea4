/*
 * Label that becomes tappable through its own TapGestureRecognizer. Clicked handlers are added to
 * the recognizer's Tapped event, and Command is handed to the recognizer, so a tap on the text
 * runs both.
 */
using System;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class LabelButton:Label
	{
		EventHandler _clicked;

		public LabelButton()
		{	
			GestureRecognizers.Add(_buttonClicked);
		}

		public EventHandler Clicked
		{
			get { return _clicked; }
			set
			{
				if (Equals(_clicked, value))
					return;
				_clicked += value;
				OnPropertyChanged();
				_buttonClicked.Tapped += value;
			}
		}


		Command _command;

		public Command Command 
		{
			get { return _command; }
			set
			{
				if (Equals(_command, value))
					return;
				_command = value;
				OnPropertyChanged();
				_buttonClicked.Command = value;
			}
		}

		private readonly TapGestureRecognizer _buttonClicked = new TapGestureRecognizer();
	}
}
