/*
 * Subclasses of Xamarin.Forms controls that only add properties (a radius flag, an editor text
 * size, picker padding and placeholder) and a label constructor taking a font size; the classes
 * store these values and do not act on them.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	/// <summary>
	/// Entry whose renderer may draw rounded corners.
	/// </summary>
	public class CustomEntry : Entry
	{
		public bool HasRadius { get; set; }
	}

	public class CustomEditor : Editor
	{
		public static readonly BindableProperty TextSizeProperty =
			BindableProperty.Create(nameof(TextSize), typeof(double), typeof(CustomEditor), 14.0);

		public double TextSize
		{
			get { return (double)GetValue(TextSizeProperty); }
			set { SetValue(TextSizeProperty, value); }
		}
	}

	public class CustomLabel : Label
	{
		public CustomLabel()
		{
		}

		public CustomLabel(double fontSize)
		{
			FontSize = fontSize;
		}
	}

	public class CustomPicker : Picker
	{
		public Thickness Padding { get; set; }
		public string PlaceHolder { get; set; }
	}
}
