/*
 * View model with no behaviour of its own; it only hands the navigation service and logger to
 * ViewModelBase.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.MobileApp.Views;
using Prism.Navigation;
using ReactiveUI;
using ReactiveUI.XamForms;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class ForgotPasswordPageViewModel : ViewModelBase
    {
        public ForgotPasswordPageViewModel(INavigationService navigationService, ILogger logger) : base(navigationService, logger)
        {
        }
    }
}
