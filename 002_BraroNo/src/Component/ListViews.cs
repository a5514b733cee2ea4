/*
 * List controls: two ListView subclasses that hold layout flags and expose a template selector, a
 * selector that chooses templates by item type name, and GridListView, which throws away and
 * rebuilds all its child views whenever its source, its template or the source's contents change.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace BraroNo.Component
{
	/// <summary>
	/// ListView with the padding and scroll-bar setting its renderer reads.
	/// </summary>
	public class MyListView : ListView
	{
		public Thickness Padding { get; set; }
		public bool HideVerticalScroll { get; set; }
	}

	public class ExtendedListView : MyListView
	{
		public DataTemplateSelector ItemTemplateSelector
		{
			// Null when ItemTemplate is a plain DataTemplate rather than a selector.
			get { return ItemTemplate as DataTemplateSelector; }
			set { ItemTemplate = value; }
		}
	}

	/// <summary>
	/// Picks the template stored in Dict under the item's type name.
	/// </summary>
	public class DictDataTemplateSelector : DataTemplateSelector
	{
		public ResourceDictionary Dict { get; set; }

		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			object template;
			// Keyed by the short type name, so an item of a type named Story finds the entry
			// "Story"; an item type with no entry gets null.
			return Dict.TryGetValue(item.GetType().Name, out template) ? template as DataTemplate : null;
		}
	}

	/// <summary>
	/// Lays the items out three to a row, each built from ItemTemplate; TotalCount, when above 0,
	/// caps how many are shown. A tap on an item raises ItemTapped.
	/// </summary>
	public class GridListView : Grid
	{
		const int Columns = 3;

		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(GridListView), null,
				propertyChanged: (b, o, n) => ((GridListView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		DataTemplate _itemTemplate;
		public DataTemplate ItemTemplate
		{
			get { return _itemTemplate; }
			set
			{
				_itemTemplate = value;
				Refresh();
			}
		}

		/// <summary>
		/// Read only inside Refresh, so a new value shows at the next rebuild.
		/// </summary>
		public int TotalCount { get; set; }

		public event EventHandler<ItemTappedEventArgs> ItemTapped;

		public GridListView()
		{
			for (var i = 0; i < Columns; i++)
				ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		}

		void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
		{
			var oldNotify = oldSource as INotifyCollectionChanged;
			// Detaching from the old collection stops its changes from rebuilding this grid after
			// it has been replaced.
			if (oldNotify != null)
				oldNotify.CollectionChanged -= OnCollectionChanged;
			var newNotify = newSource as INotifyCollectionChanged;
			if (newNotify != null)
				newNotify.CollectionChanged += OnCollectionChanged;
			Refresh();
		}

		void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Refresh();
		}

		void Refresh()
		{
			// Cleared before the null check, so removing the source or the template leaves the
			// grid empty.
			Children.Clear();
			if (ItemsSource == null || ItemTemplate == null)
				return;
			var items = ItemsSource.Cast<object>();
			if (TotalCount > 0)
				items = items.Take(TotalCount);
			var index = 0;
			foreach (var item in items.ToList())
			{
				var view = (View)ItemTemplate.CreateContent();
				view.BindingContext = item;
				var tap = new TapGestureRecognizer();
				// Copied for each item so each tap handler reports its own position, not the final
				// counter.
				var itemIndex = index;
				tap.Tapped += (s, e) => ItemTapped?.Invoke(this, new ItemTappedEventArgs(ItemsSource, item, itemIndex));
				view.GestureRecognizers.Add(tap);
				// Row-major fill: index 4 goes to column 4 % 3 = 1 and row 4 / 3 = 1.
				Children.Add(view, index % Columns, index / Columns);
				index++;
			}
		}
	}
}
