/*
 * Base content page for ReactiveUI view models that supplies its transition animation from
 * PageAnimationDefaults. It also sends the hardware back button through the view model's Prism
 * navigation service.
 */
using FormsControls.Base;
using Prism.Navigation;
using ReactiveUI.XamForms;
using Renvinia.Quality2Go.Common.Controls;


namespace Renvinia.Quality2Go.Common
{
    public class PageBase<TViewModel> : ReactiveContentPage<TViewModel>, IAnimationPage
                                        where TViewModel : ViewModelBase
    {
        #region Properties .........................................................................

        /// <summary>
        /// Always requests an animated transition, so Empty comes back only if it was attached to
        /// the page through Use.
        /// </summary>
        public virtual IPageAnimation PageAnimation => PageAnimationDefaults.GetAnimation(this, true);

        #endregion .................................................................................

        #region Protected Methods ..................................................................

        public virtual void OnAnimationFinished(bool isPopAnimation)
        {
        }

        public virtual void OnAnimationStarted(bool isPopAnimation)
        {
        }

        protected override bool OnBackButtonPressed()
        {
            // With a view model present and HideOnNavigationBar false, the page navigates back
            // through the view model and returns true so the platform does not handle the back
            // press itself; in other cases the base behaviour applies.
            if (ViewModel is { } viewModel && 
                !BackButton.GetHideOnNavigationBar(this))
            {
                viewModel.NavigationService.GoBackAsync();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        #endregion .................................................................................
    }
}
