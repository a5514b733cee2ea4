using System;
using Android.Views;
using Java.Lang;
using BraroNo.Component;
using BraroNo.Droid.Renderer;
using Xamarin.Forms.Platform.Android;

namespace BraroNo.Droid.Renderer
{
    class MyStackLayoutButtonRenderer : VisualElementRenderer<StackLayoutButton>
    {
        /// <summary>
        /// One shared listener serves every renderer; it finds the clicked renderer through the
        /// view's Tag, so no per-view state lives here.
        /// </summary>
        sealed class ButtonClickListener : Java.Lang.Object, View.IOnClickListener
        {
            public static readonly Lazy<ButtonClickListener> Instance = new Lazy<ButtonClickListener>(() => new ButtonClickListener());

            public void OnClick(View v)
            {
                var buttonRenderer = v.Tag as MyStackLayoutButtonRenderer;
                // If the Tag is not this renderer type, the click is dropped silently.
                buttonRenderer?.Element.SendClicked();
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<StackLayoutButton> e)
        {
            base.OnElementChanged(e);

            // Listener and Tag are reset on every new element, including a recycled view, so
            // clicks always reach the current element.
            if (e.NewElement == null)
            {
                return;
            }

            SetOnClickListener(ButtonClickListener.Instance.Value);

            // When a platform view is recycled, the same instance of ButtonClickListener.Instance is used across all instances of this renderer
            // The OnClick handler needs to be able to figure out which instance of this renderer the click has originated from.
            // So, the Tag is used to refer to the instance of the current renderer.
            Tag = this;
        }
    }
}
