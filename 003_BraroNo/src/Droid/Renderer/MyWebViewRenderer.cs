/*
 * Android WebView renderer that turns on plugin support and installs a default WebChromeClient at
 * first attachment. It also maps the IsPaused property of CustomWebView onto the native WebView's
 * pause and resume calls.
 */
using System.ComponentModel;
using Android.Webkit;
using BraroNo.Component;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
namespace BraroNo.Droid.Renderer
{
    public class MyWebViewRenderer : WebViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null)
			{
				return;
			}
			if (e.NewElement == null)
			{
				return;
			}
            var webView = Control;
            webView.Settings.SetPluginState(WebSettings.PluginState.On);
            webView.SetWebChromeClient(new WebChromeClient());
		}
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only IsPaused changes are handled here; all other properties are left to the base
            // renderer, which has already run.
            if (e.PropertyName != "IsPaused")
            {
                return;
            }
            // Plain WebView elements have no IsPaused, so they are skipped.
            var element = sender as CustomWebView;
            if (element == null)
            {
                return;
            }
            var webview = Control;
            // OnPause and OnResume are the native WebView's lifecycle calls, so toggling IsPaused
            // pauses or resumes that view.
            if (element.IsPaused)
            {
                webview.OnPause();
            }
            else
            {
                webview.OnResume();
            }
        }
    }
}
