/*
 * Page model for the shifts and contact page, passing navigation and logging to the base class and
 * adding no state or commands.
 */
using Renvinia.Quality2Go.Common;
using Prism.Navigation;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class ShiftsAndContactPageViewModel : ViewModelBase
    {
        public ShiftsAndContactPageViewModel(INavigationService navigationService,
                                             ILogger logger) : base(navigationService, logger)
        {
        }
    }
}
