/*
 * Builds a horizontal row that pairs a caption label with a bound text entry and splits the width
 * between them by star proportions. Callers reach both controls through the public fields.
 */
using Xamarin.Forms;
using BraroNo.Utils;

namespace BraroNo.Component
{
	internal class LabelEntryStackLayout : StackLayout
	{
		public Label Label;
		public Entry Entry;
		/// <summary>
		/// labelWidth and entryWidth are relative weights, not sizes: 1 and 3 give the label a
		/// quarter of the row and the entry three quarters.
		/// </summary>
		public LabelEntryStackLayout(string labelName, double labelWidth, double entryWidth, string bindingPath, 
			string placeHolder="", bool isPassword=false, bool enableEntry=true)
		{
			Label = new Label() { Text=labelName, VerticalOptions=LayoutOptions.Center };
			Label.TextColor = Color.FromHex(SColorHex.LableTag);
			Entry = new Entry() { TextColor=Color.FromHex("131313"), 
				Placeholder=placeHolder, 
				IsPassword=isPassword,
				IsEnabled=enableEntry,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			// The path resolves against whatever BindingContext this layout inherits.
			Entry.SetBinding(Entry.TextProperty, new Binding(bindingPath));
			// The entry turns grey while focused and back to white once focus leaves.
			Entry.Focused += (object s, FocusEventArgs e)=> { Entry.BackgroundColor = Color.FromHex("e0e0e0"); };
			Entry.Unfocused += (object s, FocusEventArgs e)=> { Entry.BackgroundColor = Color.FromHex("ffffff");};

			var grid = new Grid()
			{
				ColumnDefinitions = 
				{
					new ColumnDefinition() { Width = new GridLength(labelWidth, GridUnitType.Star) },
					new ColumnDefinition() { Width = new GridLength(entryWidth, GridUnitType.Star) }
				},
				 
				HorizontalOptions = LayoutOptions.FillAndExpand				
			};

			grid.Children.Add(Label, 0, 0);
			grid.Children.Add(Entry, 1, 0);

			Orientation = StackOrientation.Horizontal;
			HorizontalOptions = LayoutOptions.FillAndExpand;
			Children.Add(grid);
		}
	}
}
