/*
 * Help page view model with no state or commands of its own; it only forwards the navigation
 * service and logger to ViewModelBase.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.Views;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class HelpPageViewModel : ViewModelBase
    {
        public HelpPageViewModel(INavigationService navigationService, ILogger logger)
            : base(navigationService, logger)
        {
        }
    }
}
