using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;

namespace BraroNo.Component
{
	public class ObservableRangeCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// Initializes a new instance of the System.Collections.ObjectModel.ObservableCollection(Of T) class.
		/// </summary>
		public ObservableRangeCollection()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the System.Collections.ObjectModel.ObservableCollection(Of T) class that contains elements copied from the specified collection.
		/// </summary>
		/// <param name="collection">collection: The collection from which the elements are copied.</param>
		/// <exception cref="System.ArgumentNullException">The collection parameter cannot be null.</exception>
		public ObservableRangeCollection(IEnumerable<T> collection)
			: base(collection)
		{
		}

		/// <summary>
		/// 可以一次添加很多item
		/// </summary>
		/// <param name="items"></param>
		public virtual void AddRange(IEnumerable<T> items)
		{
			// Throws if called from within a CollectionChanged handler while others are listening.
			CheckReentrancy();
			// Enumerates the source once; the same list is sent in the event below.
			var enumerable = items.ToList();
			foreach (var i in enumerable)
			{
				// Writing to Items bypasses the per-item notifications, so listeners get one Add
				// event for the whole batch.
				Items.Add(i);
			}

			// An empty input still raises all three notifications.
			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, enumerable));
		}
	}
}
