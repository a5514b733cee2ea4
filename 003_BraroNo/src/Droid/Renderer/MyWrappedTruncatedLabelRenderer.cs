/*
 * Makes a label fill its laid-out height and then truncate. After each layout change of the native
 * view, the text is limited to as many whole lines as fit in that height, ending with an ellipsis.
 */
using Android.Text;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using BraroNo.Component;
using BraroNo.Droid.Renderer;
using Android.Text.Style;
using Android.Graphics;
using Android.Views;
namespace BraroNo.Droid.Renderer
{
    public class MyWrappedTruncatedLabelRenderer : LabelRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.LayoutChange += (object s, View.LayoutChangeEventArgs args) =>
                {
                    Control.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
                    // Whole lines fit by integer division, e.g. a 100 px tall view with a
                    // LineHeight of 30 allows 3 lines, the third ending in an ellipsis.
                    Control.SetMaxLines((args.Bottom - args.Top) / Control.LineHeight);
                };


            }
        }
    }
}
