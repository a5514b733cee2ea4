using System.Collections.Generic;

namespace BraroNo.Component
{
	/// <summary>
	/// Items under one key, for grouped lists.
	/// </summary>
	public class Grouping<TKey, TItem> : ObservableRangeCollection<TItem>
	{
		public TKey Key { get; }

		public Grouping(TKey key, IEnumerable<TItem> items) : base(items)
		{
			Key = key;
		}
	}

	/// <summary>
	/// A group filled page by page; TotalCount is how many items the server holds.
	/// </summary>
	public class GroupingWithTotalCount<TKey, TItem> : Grouping<TKey, TItem>
	{
		public int TotalCount { get; set; }

		public GroupingWithTotalCount(TKey key) : base(key, new TItem[0])
		{
		}
	}
}
