/*
 * Android renderer for the Forms Editor that removes the native control's background, margins and
 * padding, so the editor shows no default underline or spacing.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

namespace Renvinia.Quality2Go.MobileApp.Droid.Renderers
{
    public class NoDecorationsEditorRenderer : EditorRenderer
    {
        public NoDecorationsEditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Applied only on first attachment, when no old element is being replaced.
            if (e.OldElement == null)
            {
                Control.Background = null;

                var parms = new MarginLayoutParams(Control.LayoutParameters)
                {
                    LeftMargin = 0,
                    RightMargin = 0,
                    BottomMargin = 0,
                    TopMargin = 0
                };

                // The same zero-margin parameters go on both the renderer and the native control,
                // and padding is cleared on both, so neither layer adds space.
                LayoutParameters = parms;
                Control.LayoutParameters = parms;

                Control.SetPadding(0, 0, 0, 0);
                SetPadding(0, 0, 0, 0);
            }
        }
    }
}
