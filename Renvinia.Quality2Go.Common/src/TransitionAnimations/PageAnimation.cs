using FormsControls.Base;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.TransitionAnimations
{
    /// <summary>
    /// Attached property that gives one page its own transition instead of the default.
    /// </summary>
    public static class PageAnimation
    {
        public static readonly BindableProperty UseProperty =
            BindableProperty.CreateAttached("Use", typeof(IPageAnimation), typeof(PageAnimation), null);

        public static IPageAnimation GetUse(BindableObject view) => (IPageAnimation)view.GetValue(UseProperty);

        public static void SetUse(BindableObject view, IPageAnimation value) => view.SetValue(UseProperty, value);
    }

    /// <summary>
    /// A slide in which the pages do not fade.
    /// </summary>
    public class SlideWithoutFadePageAnimation : SlidePageAnimation
    {
    }
}
