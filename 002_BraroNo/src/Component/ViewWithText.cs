/*
 * Stacks a padded view above a small green caption, and rebuilds both children whenever either
 * setter runs.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	internal class ViewWithText : StackLayoutButton
	{
		private View _view;
		private readonly Label _label;

		public View Content
		{
			set
			{
				// Assigning the same view again skips both the property notification and the
				// rebuild.
				if (_view == value)
				{
					return;
				}
				_view = value;
				OnPropertyChanged("Content");
				InitUi();
			}
		}

		public string Text
		{
			set
			{
				_label.Text = value;
				InitUi();
			}
		}

		private void InitUi()
		{
			// Clearing first keeps the layout at exactly two children after each rebuild.
			this.Children.Clear();
			this.Children.Add(new ContentView()
					{ 
						Padding=new Thickness(10, 10, 10, 3), 
						Content=_view
					});
			this.Children.Add(_label);
		}
		public ViewWithText():base()
		{
			_label = new Label() { FontSize=12, TextColor=Color.FromRgb(161, 205, 96), HorizontalOptions=LayoutOptions.CenterAndExpand };
		}
	}
}
