/*
 * On first attachment, tints the native progress drawable with a fixed hex colour; SrcIn keeps the
 * drawable's shape and alpha but replaces its colours.
 */
using Android.Content;
using Android.Graphics;
using BraroNo.Component;
using BraroNo.Droid.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
	public class MyProgressBarRenderer : ProgressBarRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null)
			{
				return;
			}
			Control.ProgressDrawable.SetColorFilter(Xamarin.Forms.Color.FromHex("35dadb").ToAndroid(), 
			                                        PorterDuff.Mode.SrcIn);
		}
	}
}
