/*
 * Android renderer for the Forms WebView that, once the native view exists, turns off support for
 * multiple windows in its settings.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Renvinia.Quality2Go.MobileApp.Droid.Renderers;

public class CustomWebViewRenderer : WebViewRenderer
{
    public CustomWebViewRenderer(Context context) : base(context)
    {
    }

    protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
    {
        base.OnElementChanged(e);

        // Control is null until the native view is created, so the setting is applied only when it
        // exists.
        if (this.Control != null)
        {
            var webView = this.Control;
            var settings = webView.Settings;
            settings.SetSupportMultipleWindows(false);
        }
    }
}
