/*
 * Builds the profile page's state by turning service streams into read-only properties through
 * ToPropertyWithDisposer, so the page binds to values that update themselves. The menu list is
 * rebuilt whenever the debug flag, the approval or reader-receipt setup, the task count or the
 * login status changes. User name and organization fall back to localized not-logged-in text. Sync
 * text and syncing state both come from the sync coordinator's progress. StartingSync covers the
 * gap between a manual sync request and the first in-progress report, and is cleared when that
 * report arrives or after five quiet seconds. Two commands log in or out and request a manual
 * sync.
 */
using DynamicData.Aggregation;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class ProfilePageViewModel : ViewModelBase
    {
        private readonly ObservableAsPropertyHelper<bool> _isLoggedIn;
        private readonly ObservableAsPropertyHelper<SyncingStatus> _isSyncing;
        private readonly ObservableAsPropertyHelper<IReadOnlyList<MenuItem>> _menuItems;
        private readonly ObservableAsPropertyHelper<string> _organization;
        private readonly ObservableAsPropertyHelper<string> _syncStatus;
        private readonly ObservableAsPropertyHelper<string> _userName;
        private bool _startingSync;

        public ProfilePageViewModel(INavigationService navigationService,
                                    ILogger logger,
                                    ILocalizer localizer,
                                    ILoginService loginService,
                                    IProfileService profileService,
                                    IOrganizationProvider organizationProvider,
                                    ISyncCoordinator syncCoordinator,
                                    IPreferences preferences,
                                    IAppSetupAccessor appSetupAccessor,
                                    ITasksManager tasksManager) : base(navigationService, logger)
        {
            // preconditions
            if (localizer is null)
            {
                throw new ArgumentNullException(nameof(localizer));
            }
            if (loginService is null)
            {
                throw new ArgumentNullException(nameof(loginService));
            }
            if (profileService is null)
            {
                throw new ArgumentNullException(nameof(profileService));
            }
            if (organizationProvider is null)
            {
                throw new ArgumentNullException(nameof(organizationProvider));
            }
            if (syncCoordinator is null)
            {
                throw new ArgumentNullException(nameof(syncCoordinator));
            }
            if (preferences is null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            if (appSetupAccessor is null)
            {
                throw new ArgumentNullException(nameof(appSetupAccessor));
            }
            if (tasksManager is null)
            {
                throw new ArgumentNullException(nameof(tasksManager));
            }

            // CombineLatest emits only after every source has produced a value, so the task count
            // starts at 0 through Prepend; otherwise the menu would stay null until the first task
            // count arrived. Any change in one source rebuilds the whole list.
            _menuItems = preferences.ConnectShowDebugMenu()
                .CombineLatest(
                appSetupAccessor.ConnectProperty<bool>("UseApproval"),
                appSetupAccessor.ConnectProperty<bool>("UseReaderReceipt"),
                tasksManager.ConnectTasks(out _, false)
                    .Count()
                    .Prepend(0),
                loginService.ConnectLoginStatus(),
                (showDebugMenu, useApproval, useReaderReceipt, tasksCount, loginStatus) => (showDebugMenu, useApproval, useReaderReceipt, tasksCount, loginStatus))
                .Select(t =>
                {
                    IEnumerable<MenuItem> CreateMenuItems(bool showDebugMenu, bool useApproval, bool useReaderReceipt, int tasksCount, LoginStatus loginStatus)
                    {
                        yield return CreateNavigateTo("DownloadDocumentsSettingsPage", "ProfilePage_MenuItem_DownloadDocuments");
                        // Tasks appears only when approval or reader receipt is enabled and the
                        // login is Verified. A count of 3 gives badge 3, while 0 gives a null
                        // badge, so ShowBadge is false.
                        if ((useApproval || useReaderReceipt) && loginStatus == LoginStatus.Verified)
                        {
                            yield return CreateNavigateToWithBadge("TasksPage", tasksCount > 0 ? (object)tasksCount : null, "ProfilePage_MenuItem_Tasks");
                        }
                        yield return CreateNavigateTo("SearchProfileSettingsPage", "ProfilePage_MenuItem_SearchProfile");
                        yield return CreateNavigateTo("SettingsPage", "ProfilePage_MenuItem_Settings");
                        yield return CreateNavigateTo("HelpPage", "ProfilePage_MenuItem_Help");
                        // The app name is passed as the {0} argument of the localized About title.
                        yield return CreateNavigateTo("AboutPage", "ProfilePage_MenuItem_About", AppInfo.Name);
                        if (showDebugMenu)
                        {
                            yield return CreateNavigateTo("DebugMenuPage", "ProfilePage_MenuItem_DebugMenu");
                        }
                    }

                    return CreateMenuItems(t.showDebugMenu, t.useApproval, t.useReaderReceipt, t.tasksCount, t.loginStatus)
                        .ToList();
                })
                .ToPropertyWithDisposer<IReadOnlyList<MenuItem>>(this, nameof(MenuItems), null, false);

            // Only Verified counts as logged in; every other status reads as logged out, which
            // also decides what LogInOut does.
            _isLoggedIn = loginService.ConnectLoginStatus()
                .Select(s => s == LoginStatus.Verified)
                .ToPropertyWithDisposer(this, nameof(IsLoggedIn), false, false)
                .DisposeWith(this);

            // Null, empty or whitespace names are replaced by localized not-logged-in text.
            _userName = profileService.ConnectUserName()
                .Select(u => string.IsNullOrWhiteSpace(u) ? localizer["ProfilePage_UserName_NotLoggedIn"] : u)
                .ToPropertyWithDisposer(this, nameof(UserName), (string)null, false)
                .DisposeWith(this);

            // The primary search profile's level list picks which organizations to look up; null
            // profiles, null primaries and empty lists give a null name. Afterwards, a blank name
            // becomes not-logged-in text only when the login status, read at that moment, is None.
            _organization = profileService.ConnectSearchProfile()
                .Select(oa => oa?.Primary?.Levels)
                .SelectAndSwitch(o =>
                {
                    if (o is null || !o.Any())
                    {
                        return Observable.Return((string)null);
                    }

                    // With one level, its organization name is used as is.
                    if (o.Count == 1)
                    {
                        return organizationProvider.ConnectOrganization(o.First())
                            .Select(a => a?.Name);
                    }
                    else
                    {
                        // With two or more levels, only the first and last are looked up and any
                        // middle levels are ignored. First "A" and last "B" give "B, A"; equal
                        // names give just "A".
                        return organizationProvider.ConnectOrganization(o.First())
                            .Select(c => c?.Name)
                            .CombineLatest(organizationProvider.ConnectOrganization(o.Last())
                                .Select(d => d?.Name),
                                (hospital, department) => department == hospital ? hospital : $"{department}, {hospital}");
                    }
                })
                .Select(n => string.IsNullOrWhiteSpace(n) && loginService.LoginStatus == LoginStatus.None ? localizer["ProfilePage_Organization_NotLoggedIn"] : n)
                .ToPropertyWithDisposer(this, nameof(Organization), (string)null, false);

            // DistinctUntilChanged means the text changes only when in-progress flips, so
            // LastSyncTime is read into the "last updated" format once, as the sync stops.
            _syncStatus = syncCoordinator.ConnectProgressChanged()
                .Select(p => p.Status.IsInProgress())
                .DistinctUntilChanged()
                .Select(isInProgress => isInProgress ? localizer["ProfilePage_SyncInProgress"] : string.Format(localizer["ProfilePage_LastUpdated"], syncCoordinator.LastSyncTime))
                .ToPropertyWithDisposer(this, nameof(SyncStatus), (string)null, false)
                .DisposeWith(this);

            // Running takes precedence over Starting. Until the coordinator reports progress at
            // least once, IsSyncing stays None.
            _isSyncing = syncCoordinator.ConnectProgressChanged()
                .Select(p => p.Status)
                .CombineLatest(this.WhenAnyValue(vm => vm.StartingSync), (status, isStarting) => (status, isStarting))
                .Select(p =>
                {
                    var status = p.status;
                    var isStarting = p.isStarting;
                    return status.IsInProgress() ? SyncingStatus.Running : isStarting ? SyncingStatus.Starting : SyncingStatus.Stopped;
                })
                .Do(s =>
                {
                    // Resetting the flag here feeds a new StartingSync value back into
                    // CombineLatest; that yields the same state again, which DistinctUntilChanged
                    // drops.
                    if (s != SyncingStatus.Starting)
                    {
                        StartingSync = false;
                    }
                })
                .DistinctUntilChanged()
                .ToPropertyWithDisposer(this, nameof(IsSyncing), SyncingStatus.None, false)
                .DisposeWith(this);

            // Throttle emits only after IsSyncing has stayed unchanged for five seconds. If it is
            // still Starting by then, no progress was reported, so the flag is cleared and the
            // state can leave Starting.
            this.WhenAnyValue(vm => vm.IsSyncing)
                .Throttle(TimeSpan.FromSeconds(5))
                .Subscribe(ss =>
                {
                    if (ss == SyncingStatus.Starting)
                    {
                        StartingSync = false;
                    }
                });

            // commands
            LogInOut = ReactiveCommand.CreateFromTask(async () =>
            {
                // When logged in, the command clears the credential instead of navigating; the
                // login status stream then updates IsLoggedIn and the menu.
                if (IsLoggedIn)
                {
                    loginService.ClearCredential();
                }
                else
                {
                    // The leading slash makes this an absolute Prism navigation, which replaces
                    // the navigation stack with the login page.
                    await NavigationService.NavigateAsync("/LoginPage")
                        .ConfigureAwait(true);
                }
            });

            Sync = ReactiveCommand.CreateFromTask(() =>
            {
                // Setting the flag before the request makes IsSyncing show Starting at once,
                // before the coordinator reports any progress.
                StartingSync = true;

                return syncCoordinator.RequestSyncAsync(SyncReason.Manual)
                    .ContinueSilenced();
            });

            // Local function used by the menu pipeline. It builds a title from the localized
            // format and nameArgs, and gives each item its own command that navigates to the named
            // page.
            MenuItem CreateNavigateTo(string navigateTo, string nameLocalizationKey, params object[] nameArgs)
            {
                return new MenuItem(string.Format(localizer[nameLocalizationKey], nameArgs), ReactiveCommand.CreateFromTask(() => NavigationService.NavigateAsync(navigateTo)));
            }

            // Same as CreateNavigateTo but attaches a badge; a null badge hides it through
            // ShowBadge.
            MenuItem CreateNavigateToWithBadge(string navigateTo, object badge, string nameLocalizationKey, params object[] nameArgs)
            {
                return new MenuItem(string.Format(localizer[nameLocalizationKey], nameArgs), ReactiveCommand.CreateFromTask(() => NavigationService.NavigateAsync(navigateTo)), badge);
            }
        }

        public bool IsLoggedIn => _isLoggedIn.Value;

        public SyncingStatus IsSyncing => _isSyncing.Value;

        public ICommand LogInOut { get; }

        public IReadOnlyList<MenuItem> MenuItems => _menuItems.Value;

        public string Organization => _organization.Value;

        public ICommand Sync { get; }

        public string SyncStatus => _syncStatus.Value;

        public string UserName => _userName.Value;

        /// <summary>
        /// Raising the change lets the IsSyncing pipeline and the five-second throttle react to
        /// each set.
        /// </summary>
        public bool StartingSync
        {
            get => _startingSync;
            set => this.RaiseAndSetIfChanged(ref _startingSync, value);
        }

        /// <summary>
        /// Immutable entry for the profile menu, holding a display title, the command to run on
        /// selection and an optional badge.
        /// </summary>
        public class MenuItem
        {
            public MenuItem(string title, ICommand navigateTo, object badge = null)
            {
                Title = title;
                NavigateTo = navigateTo;
                Badge = badge;
            }

            public object Badge { get; }

            public ICommand NavigateTo { get; }

            /// <summary>
            /// Derived from Badge, so the tasks item hides its badge whenever the count is 0.
            /// </summary>
            public bool ShowBadge => Badge != null;

            public string Title { get; }
        }

        /// <summary>
        /// None is only the initial value, held until the coordinator first reports progress.
        /// </summary>
        public enum SyncingStatus
        {
            None,
            Starting,
            Running,
            Stopped
        }
    }
}
