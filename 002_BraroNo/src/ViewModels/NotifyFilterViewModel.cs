/*
 * Holds the notification-type toggles shown in a filter list. Five NotifyFilterItem rows are built
 * from the flags in fd.NotifyFilter. UpdateItem flips one row, writes its flag back at the index
 * given by the row's enum value, and assigns the whole flag list to fd.NotifyFilter again.
 * NotifyFilterItem raises PropertyChanged for each of its properties only when the value actually
 * changes.
 */
using System.ComponentModel;
using System;
using BraroNo.Component;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
	public class NotifyFilterItem : INotifyPropertyChanged
	{
		NotifyType _type;
		public NotifyType type{
			get { return _type; }
			set { 
				if (_type == value)
					return;
				
				_type = value;
				OnPropertyChanged ("type");
			}
		}

		string _text;
		public string Text{
			get { return _text; }
			set {
				if (string.Equals (_text, value, StringComparison.Ordinal))
					return;

				_text = value;
				OnPropertyChanged ("Text");
			}
		
		}

		bool _isSelected;
		public bool IsSelected{
			get { return _isSelected; }
			set { 
				if (_isSelected == value)
					return;
				
				_isSelected = value;
				OnPropertyChanged ("IsSelected");
			}
		}

		public NotifyFilterItem(){}

		#region implemented abstract members of INotifyPropertyChanged
		/// <summary>
		/// NonSerialized keeps the subscriber list out of any serialized form of the item.
		/// </summary>
		[NonSerialized]
		PropertyChangedEventHandler _propertyChanged;
		public event PropertyChangedEventHandler PropertyChanged {
			add { _propertyChanged += value; }
		    remove { _propertyChanged -= value; }
		}
		public virtual void OnPropertyChanged (string propertyName)
		{
			// Copied to a local so a handler removed between the null check and the call cannot
			// cause a null invocation.
			var changed = _propertyChanged;
			if (changed == null)
				return;

			changed.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}

		#endregion

	}

	public class NotifyFilterViewModel: BaseViewModel
	{
		ObservableRangeCollection<NotifyFilterItem> _notifyFilterItems;
		public ObservableRangeCollection<NotifyFilterItem> NotifyFilterItems{
			get{ return _notifyFilterItems; }
			protected set {
				if (Equals (_notifyFilterItems, value))
					return;

				_notifyFilterItems = value;
				OnPropertyChanged ();
			}
		}

		readonly Foundation _fd;

		public ObservableRangeCollection<bool> _notifyFilter;
		public NotifyFilterViewModel (Foundation fd)
		{
			_fd = fd;
			// Copied into a new collection. The rows below read indexes 0 to 4, so the source
			// needs at least five flags, in the same order as the rows.
			_notifyFilter =  new ObservableRangeCollection<bool>(fd.NotifyFilter);
			NotifyFilterItems = new ObservableRangeCollection<NotifyFilterItem> {
				new NotifyFilterItem {
					type = NotifyType.Ad,
					Text = "广告优惠",
					IsSelected = _notifyFilter[0]
				},
				new NotifyFilterItem {
					type = NotifyType.VersionUpdate,
					Text = "版本更新",
					IsSelected = _notifyFilter[1]
				},
				new NotifyFilterItem {
					type = NotifyType.StoryFmUpdate,
					Text = "频道更新",
					IsSelected = _notifyFilter[2]
				},
				new NotifyFilterItem {
					type = NotifyType.News,
					Text = "卡哚资讯",
					IsSelected = _notifyFilter[3]
				},
				new NotifyFilterItem {
					type = NotifyType.Greeting,
					Text = "节日问候",
					IsSelected = _notifyFilter[4]
				}
			};
		}
		public void UpdateItem(NotifyFilterItem item)
		{
			item.IsSelected = !item.IsSelected;
			// The enum's integer value is used as the index, so each row's NotifyType must equal
			// the position of its flag. Assigning the collection to NotifyFilter is what hands the
			// change back.
			_notifyFilter [(int)item.type] = item.IsSelected;
			_fd.NotifyFilter = _notifyFilter;
		}
	}
}
