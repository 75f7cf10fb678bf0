/*
 * Keeps the user's organizational affiliations in the synced organization lists of three sync
 * types. Start subscribes to the profile's affiliation stream, and each emission takes the mutex
 * and calls UpdateSyncedOrganizationsAsync. That method swaps the organizations it wrote last time
 * for the new ones. A handler on each coordinated sync waits for the same mutex, so it cannot
 * finish while an update is running. The last written set is kept in _previousAffiliations, which
 * is read and replaced only under the mutex.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using Serilog;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>
    /// Follows the user's organizational affiliations and keeps the synced organization set equal
    /// to them for the ValidFor, PublishedBy and CollectionsPublishedBy sync types, never while a sync started
    /// through the coordinator is running.
    /// </summary>
    internal class SyncOrganizationalAffiliationsManager : IDisposable
    {
        private readonly ILogger _logger;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ISyncOrganizationProvider _organizationProvider;
        private readonly IProfileService _profileService;
        private readonly ISyncCoordinator _syncCoordinator;
        /// <summary>
        /// Serializes affiliation updates with each other and with the sync handler. The Subscribe
        /// callback is async, so without the mutex a new emission could start before the last
        /// update finished, and both would use _previousAffiliations at once.
        /// </summary>
        private readonly AsyncMutex _mutex = new AsyncMutex();

        /// <summary>
        /// Organizations added by the last successful update. They are removed before the new set
        /// is appended, so organizations the provider holds for other reasons stay. It starts
        /// empty, so the first update only adds.
        /// </summary>
        private IReadOnlyCollection<string> _previousAffiliations = ImmutableList<string>.Empty;

        public SyncOrganizationalAffiliationsManager(
            ILogger logger,
            IProfileService profileService,
            ISyncCoordinator syncCoordinator,
            ISyncOrganizationProvider organizationProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _organizationProvider = organizationProvider ?? throw new ArgumentNullException(nameof(organizationProvider));
        }

        public void Dispose() => _disposables.Dispose();

        /// <summary>
        /// Nothing happens until this is called. Each further call adds another pair of
        /// subscriptions.
        /// </summary>
        public void Start()
        {
            _profileService.ConnectOrganizationalAffiliations()
                           .Subscribe(
                                async affiliations =>
                                {
                                    // The lambda is not awaited by Subscribe, so only the mutex
                                    // keeps emissions from overlapping.
                                    using (await _mutex.AcquireAsync().ConfigureAwait(false))
                                    {
                                        await UpdateSyncedOrganizationsAsync(affiliations).ConfigureAwait(false);
                                    }
                                })
                           .DisposeWith(_disposables);

            _syncCoordinator.ConnectPerformSync(18, SyncReason.All, SyncReason.None, false, null, true)
                            .DoAsync(
                                async s =>
                                {
                                    // The body is empty, so both handles are released as soon as
                                    // the mutex is obtained. The handler therefore ends only after
                                    // any update holding the mutex has finished.
                                    using (await s.WhenShouldStart().ConfigureAwait(false))
                                    using (await _mutex.AcquireAsync().ConfigureAwait(false))
                                    {
                                    }
                                })
                            .Subscribe()
                            .DisposeWith(_disposables);
        }

        /// <summary>
        /// A null oa counts as no affiliations: the previously written organizations are removed
        /// and none are added.
        /// </summary>
        private async Task UpdateSyncedOrganizationsAsync(IOrganizationalAffiliations oa)
            {
                try
                {
                    IReadOnlyCollection<string> currentAffiliations = ImmutableList<string>.Empty;
                    if (oa != null)
                    {
                        // Each affiliation adds the last entry of its Levels, and entries that are
                        // null or have no levels are skipped. Example: Primary with Levels [R, S,
                        // T] and a Secondary with empty Levels gives [T].
                        currentAffiliations =
                            (new[] {oa.Primary}).Concat(oa.Secondaries)
                                                .Where(r => r?.Levels?.Any() ?? false)
                                                .Select(o => o.Levels.Last())
                                                .ToImmutableList();
                    }

                    // The callback maps the provider's current list to the new one. Example:
                    // synced [X, A, B], previous [A, B] and current [B, C] give [X, B, C].
                    await _organizationProvider.UpdateSyncedOrganizationsAsync(
                                                          currentlySynced => currentlySynced.Except(_previousAffiliations)
                                                                                            .Concat(
                                                                                                 currentAffiliations),
                                                          OrganizationSyncType.ValidFor)
                                               .ConfigureAwait(false);

                    await _organizationProvider.UpdateSyncedOrganizationsAsync(
                                                          currentlySynced => currentlySynced.Except(_previousAffiliations)
                                                                                            .Concat(
                                                                                                 currentAffiliations),
                                                          OrganizationSyncType.PublishedBy)
                                               .ConfigureAwait(false);

                    await _organizationProvider.UpdateSyncedOrganizationsAsync(
                                                          currentlySynced => currentlySynced.Except(_previousAffiliations)
                                                                                            .Concat(
                                                                                                 currentAffiliations),
                                                          OrganizationSyncType.CollectionsPublishedBy)
                                               .ConfigureAwait(false);

                    // This runs only after all three calls succeed. If one throws, the old set is
                    // kept and the next emission removes it again.
                    _previousAffiliations = currentAffiliations;
                }
                catch (DatabaseReincarnatedException)
                {
                }
                catch (Exception e)
                {
                    // Logged and swallowed so the subscription keeps running. A
                    // DatabaseReincarnatedException is dropped without logging.
                    _logger.Warning(e, $@"Exception occurred updating organization affiliations to sync: {e.Message}");
                }
            }
    }
}
