/*
 * Read-only grouped list of a story's extended content, with a spinner shown while the bound view
 * model is busy; the page creates no view model, so its bindings resolve against whatever
 * BindingContext it is given.
 */
using BraroNo.Component;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.Views
{
	/// <summary>
	/// Extended content of a story (ExpandViewModel.Exts), one group per content type.
	/// </summary>
	public class ExpandView : BaseView
	{
		public ExpandView()
		{
			Title = "扩展内容";
			BackgroundColor = Color.White;

			// Grouped by the Key property that Grouping exposes; rows may differ in height with
			// the length of the text.
			var listView = new MyListView
			{
				IsGroupingEnabled = true,
				HasUnevenRows = true,
				GroupDisplayBinding = new Binding("Key"),
				ItemTemplate = new DataTemplate(() =>
				{
					var title = new Label { Style = (Style)Application.Current.Resources["TitleStyle"] };
					title.SetBinding(Label.TextProperty, nameof(MediaContentExtCore.Title));
					var content = new Label { Style = (Style)Application.Current.Resources["BodyTextStyle"] };
					content.SetBinding(Label.TextProperty, nameof(MediaContentExtCore.Content));
					return new ViewCell { View = new StackLayout { Padding = new Thickness(10), Children = { title, content } } };
				})
			};
			listView.SetBinding(ListView.ItemsSourceProperty, "Exts");

			var busy = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand };
			// Both bound to IsBusy, so the spinner takes no space when idle.
			busy.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
			busy.SetBinding(IsVisibleProperty, "IsBusy");

			Content = new StackLayout { Children = { busy, listView } };
		}
	}
}
