/*
 * Shows a list of stop-timer options; picking one passes it to TimerViewModel.UpdateTimer and pops
 * the page. The list's source is reassigned from the view model's Timers each time the page
 * appears. TimerItemCell shows each option's text, tinted and marked with a check image when
 * IsSelected is true.
 */
using System.Collections.Generic;
using BraroNo.Component;
using BraroNo.Utils;
using BraroNo.ViewModels;
using StoryPlayer;
using Xamarin.Forms;

namespace BraroNo.Views
{
	public class TimerView : BaseView
	{
		/// <summary>
		/// Kept as a field so OnAppearing can assign its ItemsSource.
		/// </summary>
		private readonly ListView _listView;
		public TimerView(Foundation fd)
		{
			Title = "定时停止";
			BackgroundColor = Color.White;
		    var vm = new TimerViewModel(fd);
			BindingContext = vm;
			_listView = new MyListView
			{
				ItemTemplate = new DataTemplate(typeof(TimerItemCell)),
				SeparatorColor = Color.FromHex("c2c2c2"),
				HasUnevenRows = true,
				
			};
			_listView.ItemTapped+=(sender, e) => {
				var listview = sender as ListView;
				listview.SelectedItem = null; 
			};
			// Clearing SelectedItem raises this handler again with null, which the check below
			// ignores. The pop after it is not awaited.
			_listView.ItemSelected += (sender, e) =>
			{
				var item = e.SelectedItem as TimerItem;
				if (item == null)
					return;
				vm.UpdateTimer(item);
				var listview = sender as ListView;
				listview.SelectedItem = null; 
				Navigation.PopAsync();
			};

			var layout=new StackLayout();
			layout.Children.Add(_listView);
			Content=layout;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing ();
			// The source is set here rather than in the constructor, so Timers is read again on
			// every appearance; the as cast throws if BindingContext is not a TimerViewModel.
			_listView.ItemsSource=(BindingContext as TimerViewModel).Timers;
		}

	}

	public class TimerItemCell : ViewCell
	{
		public TimerItemCell()
		{
			var label = new Label
			{
				Style=Application.Current.Resources["BodyTextStyle"] as Style,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center
			};
			label.SetBinding(Label.TextProperty, "Text");
			// The text color is 35dadb when IsSelected is true and 666 when it is false.
			label.SetBinding(Label.TextColorProperty, new Binding("IsSelected", converter: new GenericConverter(),
				converterParameter: new Dictionary<object, object>() {
					{ true, Color.FromHex("35dadb") },
					{ false, Color.FromHex("666") }
				}));
			var img = new Image()
			{
				Source = ImageSource.FromResource("BraroNo.Images.Setting.Select.png"),
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest=20
			};
			img.SetBinding(Image.IsVisibleProperty, "IsSelected");

			var clo = new StackLayout
			{
				Padding = new Thickness(60 * (double)Application.Current.Resources["ContentScaleX"],15),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions=LayoutOptions.FillAndExpand,
				VerticalOptions=LayoutOptions.EndAndExpand,
				
				Children = { label, img }
			};
			View = clo;
		}

		/// <summary>
		/// Copies the cell's context to its root layout before the base call, so the label and
		/// image bindings resolve against the current item.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			View.BindingContext = BindingContext;
			base.OnBindingContextChanged();
		}
	}
}
