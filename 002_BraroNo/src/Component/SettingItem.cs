/*
 * Holds the data for one settings row: a title, an optional icon from an embedded resource,
 * trailing text and its colour, a more-arrow flag, and an action that takes a BaseView. It raises
 * PropertyChanged whenever one of these changes. Each setter returns early when the new value
 * equals the old one, so bindings only hear about real changes.
 */
using BraroNo.Views;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class SettingItem : INotifyPropertyChanged
	{
		public SettingItem(string title, string icon = "")
		{
			Title = title;
			// An empty or omitted icon name leaves Icon null instead of loading a resource.
			if (!String.IsNullOrEmpty(icon)) {
				Icon = ImageSource.FromResource(icon);
			}
		}

		ImageSource _icon; public ImageSource Icon
		{
			get
			{
				return _icon;
			}
			set
			{
				if (Object.Equals(_icon, value))
					return;
				_icon = value;
				OnPropertyChanged("Icon");
			}
		}

		string _title; public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				// Title and Text compare ordinally, so a change only in letter case still counts
				// as a change.
				if (String.Equals(_title, value, StringComparison.Ordinal))
					return;
				_title = value;
				OnPropertyChanged("Title");
			}
		}

		string _text; public string Text
		{
			get
			{
				return _text;
			}
			set
			{
				if (String.Equals(_text, value, StringComparison.Ordinal))
					return;
				_text = value;
				OnPropertyChanged("Text");
			}
		}

		/// <summary>
		/// This is the colour the trailing text uses until a caller sets another.
		/// </summary>
		Color _textColor = Color.FromHex("5f6265"); public Color TextColor
		{
			get
			{
				return _textColor;
			}
			set
			{
				if (Object.Equals(_textColor, value))
					return;
				_textColor = value;
				OnPropertyChanged("TextColor");
			}
		}

		/// <summary>
		/// HasMore starts true, so a new item shows the more-arrow unless it is set to false.
		/// </summary>
		bool _hasMore = true; public bool HasMore
		{
			get
			{
				return _hasMore;
			}
			set
			{
				if (_hasMore == value)
					return;
				_hasMore = value;
				OnPropertyChanged("HasMore");
			}
		}

		Action<BaseView> _action; public Action<BaseView> Action
		{
			get
			{
				return _action;
			}
			set
			{
				if (Object.Equals(_action, value))
					return;
				_action = value;
				OnPropertyChanged("Action");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged(string propertyName)
		{
			// Copying the handler first means a subscriber removed between the check and the call
			// cannot leave it null.
			var eventHandler = PropertyChanged;
			if (eventHandler != null)
			{
				eventHandler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
