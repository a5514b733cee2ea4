/*
 * Gives each LabelWithRadius on Android a rounded, solid-colour background: when the renderer is
 * first attached, it copies the round_corner drawable, applies the element's Radius and LabelColor
 * to the copy, and sets it as the native TextView's background.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using BraroNo.Component;
using BraroNo.Droid.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
    public class MyLabelWithRadius : LabelRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            //判断Element是否是新创建的。
            if (e.OldElement != null) return;
            // Only a newly attached element reaches here; it is read as LabelWithRadius to get its
            // Radius and LabelColor.
            var roundCornerLabel = e.NewElement as LabelWithRadius;
            TextView textView = Control;

            var bgDrawable = (Forms.Context as MainActivity).Resources.GetDrawable(Resource.Drawable.round_corner) as GradientDrawable;
            // If the resource is not a GradientDrawable, the label keeps its default background.
            if (bgDrawable == null) return;
            // A fresh drawable from the constant state is styled so that the radius and colour set
            // below do not change other users of the shared resource.
            var background = bgDrawable.GetConstantState().NewDrawable() as GradientDrawable;
            // SetCornerRadius takes pixels; Radius is in device-independent units, so it is scaled by the density.
            background.SetCornerRadius(roundCornerLabel.Radius * Android.App.Application.Context.Resources.DisplayMetrics.Density);
            background.SetColor(roundCornerLabel.LabelColor.ToAndroid());
            textView.SetBackgroundDrawable(background);
        }
    }
}
