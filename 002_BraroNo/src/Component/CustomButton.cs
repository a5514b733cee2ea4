/*
 * Button with public Padding and HorizontalAlignment fields, defaulting to zero thickness and
 * centered text.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class CustomButton : Button
	{
		public Thickness Padding = new Thickness ();
		public TextAlignment HorizontalAlignment = TextAlignment.Center;
	}
}
