/*
 * For CustomLabel elements only, the first attachment replaces the native typeface with one loaded
 * from the customfont.ttf asset and applies the element's FontSize.
 */
using Android.Graphics;
using BraroNo.Component;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
	public class MyLabelRenderer : LabelRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null)
			{
				return;
			}
			var customLabel = e.NewElement as CustomLabel;
			if (customLabel == null)
			{
				return;
			}
			var fontSize = customLabel.FontSize;
			var label = Control;
			// A new Typeface is created from the asset for each label attached.
			var font = Typeface.CreateFromAsset(Forms.Context.Assets, "customfont.ttf"); 	
			label.TextSize = fontSize;
			label.Typeface = font;
		}

	}
}
