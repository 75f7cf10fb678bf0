/*
 * Exposes three flags for the navigation bar, each kept up to date by a reactive stream: whether
 * the user is logged in, whether emergency mode is on, and whether there are open tasks. Each
 * stream is turned into a read-only property that raises change notifications. Each property is
 * disposed with the view model.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class NavigationBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Helpers that hold the latest value of each stream and notify bindings when it changes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _hasTasks;
        private readonly ObservableAsPropertyHelper<bool> _isLoggedIn;
        private readonly ObservableAsPropertyHelper<bool> _useEmergency;

        public bool IsLoggedIn => _isLoggedIn.Value;
        public bool UseEmergency => _useEmergency.Value;
        public bool HasTasks => _hasTasks.Value;

        public NavigationBarViewModel(
            INavigationService navigationService, ILogger logger, ILoginService loginService,
            IAppSetupAccessor appSetupAccessor, ITasksManager tasksManager) : base(navigationService, logger)
        {
            // All three services are used right away in the constructor, so a null one is rejected
            // here.
            if (loginService == null)
            {
                throw new ArgumentNullException(nameof(loginService));
            }

            if (appSetupAccessor == null)
            {
                throw new ArgumentNullException(nameof(appSetupAccessor));
            }

            if (tasksManager == null)
            {
                throw new ArgumentNullException(nameof(tasksManager));
            }

            // True only for LoginStatus.Verified. Every other status reads as logged out.
            _isLoggedIn = loginService.ConnectLoginStatus()
               .Select(s => s == LoginStatus.Verified)
               .ToPropertyWithDisposer(this, nameof(IsLoggedIn))
               .DisposeWith(this);

            // Reads the current value asynchronously first. Concat only subscribes to the change
            // stream after that read completes, so changes raised before then are not seen.
            _useEmergency = Observable.FromAsync(() => appSetupAccessor.UseEmergency)
               .Concat(appSetupAccessor.ConnectPropertyChanged()
                                       .Where(kvp => kvp.Key == nameof(UseEmergency))
                                       .Select(kvp => (bool) kvp.Value))
               .ToPropertyWithDisposer(this, nameof(UseEmergency))
               .DisposeWith(this);

            // CombineLatest emits only once both streams have a value. HasTasks is then true only
            // while tasks are open and the login is verified.
            _hasTasks = tasksManager
               .ConnectHasOpenTasks()
               .CombineLatest(
                    loginService
                       .ConnectLoginStatus()
                       .Select(s => s == LoginStatus.Verified),
                    (hasOpenTasks, loggedIn) => hasOpenTasks && loggedIn)
               .ToPropertyWithDisposer(this, nameof(HasTasks))
               .DisposeWith(this);
        }
    }
}
