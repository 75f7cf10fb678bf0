/*
 * Exposes sync progress as a number for a progress indicator and drives the base class's loading
 * state, both fed from one shared subscription to the coordinator's progress notifications.
 */
using System;
using System.Reactive.Linq;
using DynamicData;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common.ViewModels;

public class SyncProgressIndicatorViewModel : ViewModelBase
{
    private readonly ObservableAsPropertyHelper<double> _progress;
    public double Progress => _progress.Value;

    public SyncProgressIndicatorViewModel(
        INavigationService navigationService,
        ILogger logger,
        ISyncCoordinator syncCoordinator) : base(navigationService, logger)
    {
        if (syncCoordinator == null)
            throw new ArgumentNullException(nameof(syncCoordinator));

        var syncProgressChanged = syncCoordinator.ConnectProgressChanged().Publish();

        // Any status that is not in progress maps to 0.0, so the indicator resets once syncing
        // stops.
        _progress = syncProgressChanged
            .Select(p => p.Status.IsInProgress() ? p.Progress.DoubleValue : 0.0)
            .ToProperty(this, nameof(Progress), scheduler: RxApp.MainThreadScheduler)
            .DisposeWith(this);

        ConfigureIsLoading(syncProgressChanged.Select(p => p.Status.IsInProgress()));

        // Connect runs last so both subscribers above are attached before any notification flows
        // through the shared source.
        syncProgressChanged.Connect().DisposeWith(this);
    }
}
