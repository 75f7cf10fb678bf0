/*
 * Android renderer for the Forms Entry that removes the native control's background, margins and
 * padding, so the field shows no default underline or inset space.
 */
using Android.Content;
using Android.Text;
using Android.Views;
using Google.Android.Material.BottomNavigation;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using Color = Android.Graphics.Color;

namespace Renvinia.Quality2Go.MobileApp.Droid.Renderers
{
    public class NoDecorationsEntryRenderer : EntryRenderer
    {
        public NoDecorationsEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Applied only on first attachment, when no old element is being replaced.
            if (e.OldElement == null)
            {
                Control.Background = null;

                // Copies the control's current layout parameters, then sets every margin to zero.
                var parms = new MarginLayoutParams(Control.LayoutParameters)
                {
                    LeftMargin = 0,
                    RightMargin = 0,
                    BottomMargin = 0,
                    TopMargin = 0
                };

                // The renderer and the native control get the same parameters, and both have their
                // padding cleared, so no extra space is added.
                LayoutParameters = parms;
                Control.LayoutParameters = parms;

                Control.SetPadding(0, 0, 0, 0);
                SetPadding(0, 0, 0, 0);
            }
        }
    }
}
