/*
 * Base for coordinators that drive navigation for one page. Attaching stores the page and view
 * model as weak references, hands the page to a page-aware navigation service, then calls Start.
 * Detaching calls Stop and clears both references. Because the references are weak, the
 * coordinator does not keep a page alive, so Page and ViewModel can return null.
 */
using System;

using Prism.Common;
using Prism.Navigation;

using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Coordinators
{
    /// <typeparam name="TPage">Type restricted to Xamarin Forms Page.</typeparam>
    /// <typeparam name="TViewModel">Type of the page's view model.</typeparam>
    public abstract class CoordinatorBase<TPage, TViewModel> : ICoordinator
        where TPage : Page
        where TViewModel : class
    {
        private readonly WeakReference<TPage> _weakPage = new WeakReference<TPage>(default(TPage));
        private readonly WeakReference<TViewModel> _weakViewModel = new WeakReference<TViewModel>(default(TViewModel));

        protected CoordinatorBase(INavigationService navigationService)
        {
            NavigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        }

        protected TPage Page => _weakPage.TryGetTarget(out var target) ? target : default(TPage);

        protected INavigationService NavigationService { get; }

        protected TViewModel ViewModel => _weakViewModel.TryGetTarget(out var target) ? target : default(TViewModel);

        public abstract void Start();

        public virtual void Stop() { }
        
        public void DetachFromPage()
        {
            Stop();

            _weakPage.SetTarget(default(TPage));
            _weakViewModel.SetTarget(default(TViewModel));
        }

        void ICoordinator.AttachToPage(object page, object viewModel)
        {
            // These casts throw InvalidCastException when the page or view model is not of the
            // coordinator's declared types.
            AttachToPage((TPage)page, (TViewModel)viewModel);
        }

        private void AttachToPage(TPage page, TViewModel viewModel)
        {
            // Attaching again to the same page and view model instances does nothing, so Start
            // does not run twice.
            if (IsAttached(page, viewModel))
                return;

            DetachFromPage();

            _weakPage.SetTarget(page);
            _weakViewModel.SetTarget(viewModel);

            // Giving Prism's page-aware navigation service the attached page makes navigation
            // issued from Start relative to that page.
            if (NavigationService is IPageAware pageAware)
                pageAware.Page = page;

            Start();
        }

        private bool IsAttached(TPage page, TViewModel viewModel)
        {
            return _weakPage.TryGetTarget(out var currentPage)
                && ReferenceEquals(currentPage, page)
                && _weakViewModel.TryGetTarget(out var currentViewModel)
                && ReferenceEquals(currentViewModel, viewModel);
        }
    }
}
