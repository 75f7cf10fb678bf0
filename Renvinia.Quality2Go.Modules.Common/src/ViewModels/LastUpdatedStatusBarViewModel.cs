/*
 * Turns the sync coordinator's progress notifications into one localized status line: a
 * sync-in-progress message, or a last-updated message filled with the coordinator's last sync
 * time, published on the main thread for binding.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common.ViewModels;

public class LastUpdatedStatusBarViewModel : ViewModelBase
{
    private readonly ObservableAsPropertyHelper<string> _syncStatus;
    public string SyncStatus => _syncStatus.Value;

    public LastUpdatedStatusBarViewModel(
        INavigationService navigationService,
        ILogger logger,
        ILocalizer localizer,
        ISyncCoordinator syncCoordinator) : base(navigationService, logger)
    {
        if(syncCoordinator == null)
            throw new ArgumentNullException(nameof(syncCoordinator));

        // DistinctUntilChanged rebuilds the text only when the in-progress flag flips, so
        // LastSyncTime is read once per transition rather than on every progress tick; before the
        // first notification SyncStatus is null.
        _syncStatus = syncCoordinator
            .ConnectProgressChanged()
            .Select(p => p.Status.IsInProgress())
            .DistinctUntilChanged()
            .Select(isInProgress => isInProgress ? localizer["LastUpdatedStatusBar_SyncInProgress"]
                                                 : string.Format(localizer["LastUpdatedStatusBar_LastUpdated"], syncCoordinator.LastSyncTime))
            .ToProperty(this, nameof(SyncStatus), scheduler: RxApp.MainThreadScheduler)
            .DisposeWith(this);
    }
}
