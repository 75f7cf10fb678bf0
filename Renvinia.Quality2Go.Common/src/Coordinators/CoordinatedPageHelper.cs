/*
 * Shared coordinator wiring for coordinated pages. The PropertyChanged subscription and the
 * Coordinator setter both end in OnPropertyChanged, which attaches the coordinator to the page and
 * its view model once both are ready.
 */
namespace Renvinia.Quality2Go.Common.Coordinators
{
    public static class CoordinatedPageHelper
    {
        public static void AttachCoordinator<TViewModel>(this ICoordinatedPage<TViewModel> coordinatedPage)
            where TViewModel : class 
        {
            // Detaching first stops the coordinator and clears its page references before it is
            // attached again.
            if (coordinatedPage != null)
                coordinatedPage.DetachCoordinator();

            coordinatedPage?.Coordinator?.AttachToPage(coordinatedPage, coordinatedPage.ViewModel);
        }

        public static void DetachCoordinator(this ICoordinatedPage coordinatedPage)
        {
            coordinatedPage?.Coordinator?.DetachFromPage();
        }

        public static void HandlePropertyChanged<TViewModel>(ICoordinatedPage<TViewModel> coordinatedPage)
            where TViewModel : class
        {
            if (coordinatedPage != null)
                coordinatedPage.PropertyChanged += (s, e) => OnPropertyChanged(coordinatedPage, e.PropertyName);
        }

        public static void SetAndAttach<TViewModel>(ICoordinatedPage<TViewModel> coordinatedPage, ref ICoordinator currentCoordinator, ICoordinator newCoordinator)
            where TViewModel : class
        {
            // The old coordinator has to be detached before the field changes, because
            // DetachCoordinator reads it through the Coordinator getter.
            if (currentCoordinator != null)
                coordinatedPage.DetachCoordinator();

            currentCoordinator = newCoordinator;

            // Called directly, so a new coordinator attaches at once when the view model is
            // already set.
            OnPropertyChanged(coordinatedPage, nameof(ICoordinatedPage<TViewModel>.Coordinator));
        }

        private static void OnPropertyChanged<TViewModel>(ICoordinatedPage<TViewModel> coordinatedPage, string propertyName) 
            where TViewModel : class
        {
            if (propertyName == nameof(ICoordinatedPage<TViewModel>.ViewModel) || propertyName == nameof(ICoordinatedPage<TViewModel>.Coordinator))
            {
                // Pages whose HasViewModel is false attach with a null view model; other pages
                // wait until ViewModel is set.
                if (coordinatedPage.ViewModel != null || !coordinatedPage.HasViewModel)
                {
                    if (coordinatedPage.Coordinator != null)
                        coordinatedPage.AttachCoordinator();
                }
            }
        }
    }
}
