/*
 * Renders one notification filter option as a row, with a text label on the left and a check image
 * on the right, bound to the row item's Text and IsSelected. The label color is chosen from
 * IsSelected through GenericConverter, with teal paired to true and gray to false. The check
 * image's visibility is bound directly to IsSelected.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.Utils;
using BraroNo.ViewModels;

namespace BraroNo.Views
{
	public class NofifyFilterViewCell : ViewCell
	{
	    public NofifyFilterViewCell()
	    {
           var label = new Label()
           {
               Style = (Style)Application.Current.Resources["BodyTextStyle"],
               HorizontalOptions = LayoutOptions.StartAndExpand,
               VerticalOptions = LayoutOptions.Center
           };
            // Path binding against the cell's item. IsSelected drives both the label color below
            // and the icon's visibility.
            label.SetBinding(Label.TextProperty, "Text");
            label.Bind(Label.TextColorProperty, nameof(NotifyFilterItem.IsSelected), BindingMode.Default,
            new GenericConverter(), true , Color.FromHex("35dadb"), false, Color.Gray);
            
	      var icon = new Image
            {
                Source = ImageSource.FromResource("BraroNo.Images.Setting.Select.png"),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 20
            };
            // Direct boolean binding, so the check image is visible only while IsSelected is true.
            icon.SetBinding(VisualElement.IsVisibleProperty, "IsSelected");
    
           // Horizontal padding scales with ContentScaleX (0.5 gives 30), and vertical padding is
           // a fixed 15.
           var line = new StackLayout()
            {
                Padding = new Thickness(60 * (double)Application.Current.Resources["ContentScaleX"], 15),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children = { label, icon }
           }; 
            
	        this.View = line;
	    }
	}
}
