/*
 * Membership page: it creates its own view model, binds the list to the view model's Collection,
 * and on every appearance runs the membership and machine loads together; the failure view's retry
 * runs the same pair. Adding opens AddGartaBexView with the same view model.
 */
using System.Threading.Tasks;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo.Views
{
	/// <summary>
	/// Membership and story machines of the user: the membership header above the machine list
	/// (or the take-home row when there is none); the toolbar item opens AddGartaBexView.
	/// </summary>
	public class MyGartaBexView : BaseView
	{
		public MyGartaBexView(Foundation fd)
		{
			Title = "升级权限";
			BackgroundColor = Color.White;
			var vm = new MyGartaBexViewModel(fd);
			BindingContext = vm;

			var listView = new MyListView
			{
				Header = new GartabexAuthView(),
				ItemTemplate = new GartaBexTemplateSelector(),
				SeparatorColor = Color.FromHex("c2c2c2")
			};
			listView.SetBinding(ListView.ItemsSourceProperty, nameof(MyGartaBexViewModel.Collection));
			// The selection is cleared so rows do not stay highlighted after a tap.
			listView.ItemTapped += (sender, e) => ((ListView)sender).SelectedItem = null;

			var failView = new NetworkFailLayout
			{
				RetryCommand = new Command(async () => await Load())
			};
			failView.SetBinding(IsVisibleProperty, nameof(MyGartaBexViewModel.IsLoadFail));

			var busy = new ActivityIndicator();
			busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(MyGartaBexViewModel.IsBusy));
			busy.SetBinding(IsVisibleProperty, nameof(MyGartaBexViewModel.IsBusy));

			// One action serves both the custom bar made by SetToolBarItem and the native toolbar
			// item.
			System.Action add = async () => await SafePushAsync(new AddGartaBexView(vm));
			SetToolBarItem("添加", add);
			ToolbarItems.Add(new ToolbarItem("添加", null, add));

			Content = new StackLayout { Children = { failView, busy, listView } };
		}

		Task Load()
		{
			var vm = (MyGartaBexViewModel)BindingContext;
			// Both loads start at once; the task ends when both have ended, and faults if either
			// one does.
			return Task.WhenAll(vm.LoadMemberShip(), vm.LoadKaDuos());
		}

		/// <summary>
		/// Runs on each appearance, so returning from AddGartaBexView reloads the list.
		/// </summary>
		protected override async void OnAppearing()
		{
			base.OnAppearing();
			await Load();
		}

		/// <summary>
		/// Machines get GartaBexItemCell; the "No machine" row gets TakeHomeItemCell.
		/// </summary>
		class GartaBexTemplateSelector : DataTemplateSelector
		{
			readonly DataTemplate _machine = new DataTemplate(typeof(GartaBexItemCell));
			readonly DataTemplate _takeHome = new DataTemplate(typeof(TakeHomeItemCell));

			protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
			{
				// Anything that is not a GartaBexInfo, null included, gets the take-home cell.
				return item is GartaBexInfo ? _machine : _takeHome;
			}
		}
	}
}
