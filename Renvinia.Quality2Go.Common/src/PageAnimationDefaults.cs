/*
 * Chooses the transition animation for a page. When animation is off it returns Empty. Otherwise
 * it uses an animation attached to the page through PageAnimation's Use property, or a slide from
 * the right if none is attached. A slide from the bottom is also exposed as Modal, and both slides
 * are built lazily on first read and then shared.
 */
using System;
using FormsControls.Base;
using Xamarin.Forms;
using Renvinia.Quality2Go.Common.TransitionAnimations;


namespace Renvinia.Quality2Go.Common
{
    public class PageAnimationDefaults
    {
        #region Fields .............................................................................

        /// <summary>
        /// Built on the first read of Default and reused afterwards, so every caller gets the same
        /// instance, and changing its properties affects all pages that use it.
        /// </summary>
        private static readonly Lazy<SlideWithoutFadePageAnimation> _default =
            ImTools.Lazy.Of(() => new SlideWithoutFadePageAnimation
            {
                Subtype = AnimationSubtype.FromRight,
                Duration = AnimationDuration.Normal
            });

        private static readonly Lazy<SlideWithoutFadePageAnimation> _modal =
            ImTools.Lazy.Of(() => new SlideWithoutFadePageAnimation
            {
                Subtype = AnimationSubtype.FromBottom,
                Duration = AnimationDuration.Normal
            });

        public static readonly IPageAnimation Empty = new EmptyPageAnimation();

        #endregion .................................................................................

        #region Properties .........................................................................

        public static IPageAnimation Default => _default.Value;

        public static IPageAnimation Modal => _modal.Value;

        #endregion .................................................................................

        #region Methods ............................................................................

        public static IPageAnimation GetAnimation(Page page, bool animated)
        {
            if (!animated)
                return Empty;

            // An animation set on the page itself takes precedence over the default, and a null
            // Use value falls through to Default.
            if (TransitionAnimations.PageAnimation.GetUse(page) is { } pageBaseAnimation)
                return pageBaseAnimation;

            return Default;
        }

        #endregion .................................................................................
    }
}
