/*
 * Extends Label with two bindable properties, a float radius defaulting to 10 and a color
 * defaulting to transparent, both stored through Xamarin.Forms bindable properties so bindings and
 * styles can set them.
 */
using Xamarin.Forms;

namespace BraroNo.Component
{
	public class LabelWithRadius : Label
	{
		public static readonly BindableProperty RadiusProperty =
			BindableProperty.Create<LabelWithRadius, float>(p => p.Radius, 10, propertyChanged: null, defaultValueCreator: null);

		public float Radius
		{
			get
			{
				return (float)GetValue(RadiusProperty);
			}
			set
			{
				// An equal value returns early, so no store or change notification happens.
				if (Radius == value)
					return;
				SetValue(RadiusProperty, value);
				OnPropertyChanged("Radius");
			}
		}

		public static readonly BindableProperty LabelColorProperty =
			BindableProperty.Create<LabelWithRadius, Color>(p => p.LabelColor,
				Color.Transparent,
				propertyChanged: null,
				defaultValueCreator: null);

		public Color LabelColor
		{
			get
			{
				return (Color)GetValue(LabelColorProperty);
			}
			set
			{
				if (LabelColor == value)
					return;
				SetValue(LabelColorProperty, value);
				OnPropertyChanged("LabelColor");
			}
		}
	}
}
