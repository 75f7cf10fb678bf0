/*
 * Android button renderer that stops the platform from showing button text in all capitals.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Renvinia.Quality2Go.MobileApp.Droid.Renderers
{
    public class NoCapsButtonRenderer : ButtonRenderer
    {
        public NoCapsButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // Runs after the base call, which sets up Control, and is applied again on each
            // element change.
            Control.SetAllCaps(false);
        }
    }
}
