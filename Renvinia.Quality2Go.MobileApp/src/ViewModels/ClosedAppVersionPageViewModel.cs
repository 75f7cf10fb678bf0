/*
 * Exposes a single Update command that opens this app's store listing through the store-review
 * plugin, keyed by the package name Xamarin.Essentials reports; navigation and logging go to
 * ViewModelBase.
 */
using System.Windows.Input;
using Renvinia.Quality2Go.Common;
using Plugin.StoreReview;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class ClosedAppVersionPageViewModel : ViewModelBase
    {
        public ICommand Update { get; set; }

        public ClosedAppVersionPageViewModel(INavigationService navigationService, ILogger logger) 
            : base(navigationService, logger)
        {
            // The command runs the action synchronously and ignores whether the store actually
            // opened.
            Update = ReactiveCommand.Create(() =>
            {
                CrossStoreReview.Current.OpenStoreListing(AppInfo.PackageName);
            });
        }
    }
}
