/*
 * On first attachment, replaces the native search control's background with the edittext_box
 * drawable resource, so the search bar matches that styled box.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
    class MySearchBar : SearchBarRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                return;
            }
            Control.SetBackgroundResource(Resource.Drawable.edittext_box);
        }
    }
}
