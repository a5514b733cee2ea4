/*
 * Page that lists notification filter options from a NotifyFilterViewModel built on the given
 * Foundation, with one NofifyFilterViewCell per item. Selecting a row hands the item to
 * vm.UpdateItem and then clears the selection, so the same row can be chosen again.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BraroNo.ViewModels;
using BraroNo.Component;

namespace BraroNo.Views
{
    class NotifyFilterView : BaseView
    {

        public NotifyFilterView(Foundation fd)
        {
            Title = "通知选项";
            BackgroundColor = Color.White;
            var vm = new NotifyFilterViewModel(fd);
            BindingContext = vm;

            MyListView listView = new MyListView
            {
                ItemTemplate = new DataTemplate(typeof(NofifyFilterViewCell)),
                SeparatorColor = Color.FromHex("c2c2c2"),
                HasUnevenRows = true,
                ItemsSource = vm.NotifyFilterItems
            };

            // Clears the selection after a tap, so no row stays highlighted.
            listView.ItemTapped += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            listView.ItemSelected += (sender, e) =>
            {
                var item = (NotifyFilterItem)e.SelectedItem;
                // Clearing SelectedItem raises ItemSelected again with null, and this check
                // ignores that call.
                if (item == null)
                {
                    return;
                }
                
                vm.UpdateItem(item);
                ((ListView)sender).SelectedItem = null;
            };
            var stack = new StackLayout();
            stack.Children.Add(listView);
            
            Content = stack;
        }
    }
}
