/*
 * Gives MyRadiusStackLayout rounded corners by replacing the native background with a
 * GradientDrawable filled with the element's BackgroundColor; other StackLayouts keep the default
 * background.
 */
using Android.Graphics.Drawables;
using BraroNo.Component;
using BraroNo.Droid.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
	public class MyRadiusStackLayoutRenderer : VisualElementRenderer<StackLayout>
	{
        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                return;
            }
            var element = e.NewElement as MyRadiusStackLayout;
            if (element == null)
            {
                return;
            }
            var backgroundGradient = new GradientDrawable();
            backgroundGradient.SetColor(element.BackgroundColor.ToAndroid());
            // The radius is in Forms units and is scaled by density, e.g. Radius 8 at density 2
            // gives a 16 px corner.
            backgroundGradient.SetCornerRadius(element.Radius * Android.App.Application.Context.Resources.DisplayMetrics.Density);
            SetBackgroundDrawable(backgroundGradient);
        }
	}
}
