/*
 * A half-opaque dialog with a name entry; both buttons simply pop the modal, and the entered text
 * is never read.
 */
using Xamarin.Forms;

namespace BraroNo.Views
{
	public class BaseMessageDialogPage:ContentPage
	{
		public BaseMessageDialogPage ()
		{

			Title = "baby message";
			BackgroundColor = Color.Transparent;
			Opacity = 0.5;
			Content = new StackLayout {
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = Color.Gray,

				Children = { 
					new Entry(){Placeholder = "name"},
					new Button(){ Text = "OK" ,Command = new Command (() => {
						Navigation.PopModalAsync ();
					})},
					new Button(){ Text = "Cancel" ,Command = new Command (() => {
						Navigation.PopModalAsync ();
					})}
				}
			};
		}
	}
}
