/*
 * Empty view model with no state or commands; its constructor only forwards the navigation service
 * and logger to ViewModelBase.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.Views;
using Renvinia.Quality2Go.MobileApp.Views.Settings;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class WaitForEnvironmentSwitchingViewModel : ViewModelBase
    {
        public WaitForEnvironmentSwitchingViewModel(INavigationService navigationService, ILogger logger)
            : base(navigationService, logger)
        {
        }
    }
}
