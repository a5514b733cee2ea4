/*
 * Cache settings page: it builds its own DataCacheViewModel, lists the cache rows, applies a new
 * total typed as a whole number, clears the cache when the matching row is tapped, and refreshes
 * the figures each time it appears.
 */
using System;
using BraroNo.Component;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
	/// <summary>
	/// Modal page for the media cache: used and total size, a new total in MB, and clearing; on
	/// leaving it writes "used/total" into the settings row it was opened from.
	/// </summary>
	public class DataCacheView : BaseView
	{
		readonly SettingItem _settingItem;

		DataCacheViewModel ViewModel => (DataCacheViewModel)BindingContext;

		public DataCacheView(Foundation fd, SettingItem settingItem)
		{
			_settingItem = settingItem;
			Title = "媒体文件缓存";
			BackgroundColor = Color.White;
			// Marks the toolbar as placed, so the step that adds it above the content when this
			// flag is false leaves this page alone.
			HadAddToolBarList = true;
			var vm = new DataCacheViewModel(fd);
			BindingContext = vm;

			var listView = new MyListView
			{
				ItemTemplate = new DataTemplate(typeof(SettingItemCell)),
				SeparatorColor = Color.FromHex("c2c2c2"),
				ItemsSource = vm.Items
			};
			listView.ItemTapped += async (sender, e) =>
			{
				((ListView)sender).SelectedItem = null;
				// Only the row titled with the clear action reacts; every other row, or an item
				// that is not a SettingItem, is ignored.
				if ((e.Item as SettingItem)?.Title != vm.CacheClearActionTitle)
					return;
				var cleared = vm.ClearCache();
				await DisplayAlert(vm.CacheClearActionTitle, cleared ? "缓存已清空" : "清空缓存出错", "确定");
			};

			var sizeEntry = new CustomEntry { Placeholder = vm.TotalCacheSizeTitle, Keyboard = Keyboard.Numeric };
			var modifyButton = new Button
			{
				Text = vm.TotalCacheSizeModifyActionTitle,
				Command = new Command(async () =>
				{
					try
					{
						// Non-digit or empty text throws FormatException and "-5" throws
						// OverflowException, and both end in the alert; the catch also takes
						// ArgumentOutOfRangeException, which the message ties to the 30 to 300
						// range.
						vm.TotalCacheSizeOfMb = Convert.ToUInt32(sizeEntry.Text);
						vm.RefreshData();
					}
					catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentOutOfRangeException)
					{
						await DisplayAlert(vm.TotalCacheSizeModifyActionTitle, "缓存大小应在30到300之间", "确定");
					}
				})
			};

			var closeButton = new Button { Text = "返回", Command = new Command(async () => await SafePopModalAsync()) };

			Content = new StackLayout { Children = { closeButton, listView, sizeEntry, modifyButton } };
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Runs on every appearance, so the figures are current each time the page is shown.
			ViewModel.RefreshData();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			_settingItem.Text = $"{ViewModel.UsedCacheSize}/{ViewModel.TotalCacheSize}";
		}
	}
}
