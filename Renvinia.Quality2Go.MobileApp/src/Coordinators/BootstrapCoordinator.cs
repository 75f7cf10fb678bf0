/*
 * Drives app startup without a page of its own: Start picks the first page from a stored flag,
 * wires two long-lived subscriptions and schedules a delayed sync. One subscription sends the user
 * to a closed-version page when the app version is below every allowed version. The other walks
 * through a wait page to the login page whenever the environment switches. Both subscriptions sit
 * in a shared CompositeDisposable that Dispose ends, and each call to Start adds another pair.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.MobileApp.Coordinators
{
    public class BootstrapCoordinator : ICoordinator
    {
        public const string AskedToLoginAtStartupPreferencesKey = "AskedToLoginAtStartup";
        public const string RootUrl = "/RootPage/MainPage";
        private readonly IAppSetupAccessor _appSetupAccessor;
        private readonly CompositeDisposable _disposables = new();
        private readonly IEnvironmentManager _environmentManager;
        private readonly INavigationService _navigationService;
        private readonly IPreferences _preferences;
        private readonly ISyncCoordinator _syncCoordinator;

        public BootstrapCoordinator(
            INavigationService navigationService,
            IPreferences preferences,
            IEnvironmentManager environmentManager,
            IAppSetupAccessor appSetupAccessor,
            ISyncCoordinator syncCoordinator)
        {
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _environmentManager = environmentManager ?? throw new ArgumentNullException(nameof(environmentManager));
            _appSetupAccessor = appSetupAccessor ?? throw new ArgumentNullException(nameof(appSetupAccessor));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));

            VersionTracking.Track();
        }

        public void Dispose() => _disposables.Dispose();

        public void Start()
        {
            if (!_preferences.GetBool(AskedToLoginAtStartupPreferencesKey))
                _navigationService.NavigateAsync("/LoginPage");
            else
                _navigationService.NavigateAsync(RootUrl);

            // The current list is read once, then each later ValidVersions change is appended. An
            // empty list never blocks. Otherwise the app is closed only when its version is below
            // every entry: with {2.0, 3.1}, version 1.5 matches neither and navigates to
            // ClosedAppVersionPage, while 2.5 passes because 2.5 >= 2.0.
            Observable.FromAsync(() => _appSetupAccessor.ValidVersions)
                .Concat(_appSetupAccessor.ConnectPropertyChanged()
                    .Where(kvp => kvp.Key == nameof(IAppSetupAccessor.ValidVersions))
                    .Select(kvp => (System.Collections.Generic.IReadOnlyCollection<Version>)kvp.Value!))
                .Where(allowedVersions => allowedVersions.Any())
                .Where(
                    allowedVersions =>
                        !allowedVersions.Any(allowedVersion => AppInfo.Version >= allowedVersion))
                .ObserveOn(RxApp.MainThreadScheduler)
                .DoAsync(_ => _navigationService.NavigateAsync("/ClosedAppVersionPage"))
                .Subscribe()
                .DisposeWith(_disposables);

            _environmentManager.ConnectSwitchingEnvironment()
                .ObserveOn(RxApp.MainThreadScheduler)
                .DoAsync(async e =>
                {
                    // The wait page stays up until every handler of the switch has finished, and
                    // only then is the user sent to login. ConfigureAwait(true) keeps each
                    // navigation on the captured context.
                    await _navigationService.NavigateAsync("/WaitForEnvironmentSwitching").ConfigureAwait(true);
                    await e.WhenAllHandlersCompleted().ConfigureAwait(true);
                    await _navigationService.NavigateAsync("/LoginPage").ConfigureAwait(true);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // delay the sync request on startup
            Task.Delay(TimeSpan.FromSeconds(15))
                .ContinueWith(_ => _syncCoordinator.RequestSync(SyncReason.Startup));
        }

        // no ui to deal with
        void ICoordinator.AttachToPage(object page, object viewModel)
        {
        }

        void ICoordinator.DetachFromPage()
        {
        }
    }
}
