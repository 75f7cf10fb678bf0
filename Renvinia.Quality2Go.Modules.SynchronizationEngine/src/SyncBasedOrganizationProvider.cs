/*
 * Maps organization rows in the SQLite orglevel table to IOrganization snapshots and changes which
 * organizations are marked for each sync type. Reads build SQL text from a where clause and turn
 * every row into an immutable Organization. The Connect methods wrap those reads in DynamicData
 * change sets that query again whenever SyncCompleted or the local change subject fires, and each
 * gives the caller a firstLoad signal. UpdateSyncedOrganizationsAsync diffs the current and
 * requested id sets in one transaction, writes 1 for added ids and 2 for removed ones, then
 * signals open streams and asks the sync coordinator to run.
 */
using System.Collections.Immutable;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>
    ///     Retrieves organizations synced from web service.
    /// </summary>
    internal class SyncBasedOrganizationProvider : SyncBasedProviderBase, ISyncOrganizationProvider
    {
        /// <summary>
        /// Fires after the synced set changes locally, so connected streams query again without
        /// waiting for the next completed sync.
        /// </summary>
        private readonly ISubject<Unit> _organizationsBeingSyncedChanged = new Subject<Unit>();

        /// <summary>The value the orglevel sync flags and isregional hold for true (removed syncs are 2).</summary>
        private static class Boolean
        {
            /// <summary>
            /// Reads compare against this value with ==, so the removed marker 2 and any other
            /// non-1 value read as false.
            /// </summary>
            public const int True = 1;
        }

        /// <summary>
        /// Database, SyncCoordinator and SyncCompleted used below are not declared in this class
        /// and come from SyncBasedProviderBase.
        /// </summary>
        public SyncBasedOrganizationProvider(SqliteDatabase database, ISyncCoordinator syncCoordinator) : base(
            database, syncCoordinator)
        {
        }

        /// <summary>
        ///     Connect all organizations.
        /// </summary>
        /// <param name="firstLoad">First load is completed.</param>
        /// <returns>Observable stream containing the result.</returns>
        public IObservable<IChangeSet<IOrganization, string>> ConnectAllOrganizations(out IObservable<Unit> firstLoad)
        {
            // A null where clause adds no WHERE, so every orglevel row is selected.
            return ConnectOrganizationsBySelector(() => GetOrganizationsByWhereClauseAsync(null), out firstLoad);
        }

        /// <inheritdoc />
        public IObservable<IOrganization> ConnectOrganization(string organizationId)
        {
            // The lookup runs again from SyncCompleted through SelectAndSwitch, and
            // DistinctUntilChanged drops results equal to the previous one.
            return SyncCompleted.SelectAndSwitch(_ => FindOrganizationAsync(organizationId))
                .DistinctUntilChanged();
        }

        /// <summary>
        ///     Connects organizations by parent.
        /// </summary>
        /// <param name="parentOrganizationId">Parent organization id.</param>
        /// <param name="firstLoad">First load is completed.</param>
        /// <returns>Observable stream containing the result.</returns>
        public IObservable<IChangeSet<IOrganization, string>> ConnectOrganizations(string parentOrganizationId,
            out IObservable<Unit> firstLoad)
        {
            // The selector is a factory, so each trigger issues a fresh query for this parent
            // rather than reusing an earlier result.
            return ConnectOrganizationsBySelector(
                () => GetOrganizationsAsync(parentOrganizationId),
                out firstLoad);
        }

        /// <inheritdoc />
        public IObservable<IChangeSet<IOrganization, string>> ConnectRootOrganizations(out IObservable<Unit> firstLoad)
        {
            // A null parent id selects organizations whose parentid is NULL or empty.
            return ConnectOrganizations(null, out firstLoad);
        }

        /// <inheritdoc />
        public IObservable<IChangeSet<IOrganization, string>> ConnectSyncedOrganizations(
            OrganizationSyncType syncType, out IObservable<Unit> firstLoad)
        {
            // Only rows whose column for this sync type holds 1 are streamed; rows marked 2 are
            // left out.
            return ConnectOrganizationsBySelector(() => GetSyncedOrganizationsAsync(syncType), out firstLoad);
        }

        /// <inheritdoc />
        public Task<IReadOnlyCollection<IOrganization>> GetAllOrganizationsAsync() =>
            GetOrganizationsByWhereClauseAsync(null);

        /// <summary>
        ///     Gets all organizations for the specified parent.
        /// </summary>
        /// <param name="parentId">The organization parent id. Null denotes root organizations.</param>
        /// <returns>The collection of matching organizations.</returns>
        public Task<IReadOnlyCollection<IOrganization>> GetOrganizationsAsync(string parentId)
        {
            // find
            parentId = string.IsNullOrWhiteSpace(parentId) ? null : parentId;
            // Blank ids were turned into null above, so roots match both NULL and ''. Otherwise
            // quotes are doubled to stay inside the literal: parent a'b becomes parentid = 'a''b'.
            var whereClause = parentId == null
                ? "(parentid IS NULL OR parentid = '')"
                : $"parentid = '{parentId.Replace("'", "''")}'";

            // The clause is placed after WHERE as raw SQL text.
            return GetOrganizationsByWhereClauseAsync(whereClause);
        }

        /// <inheritdoc />
        public Task<IReadOnlyCollection<IOrganization>> GetSyncedOrganizationsAsync(
            OrganizationSyncType syncType)
        {
            // get column name
            string syncColumn;
            // Each sync type has its own flag column in orglevel; any other value throws before a
            // query is built.
            switch (syncType)
            {
                case OrganizationSyncType.ValidFor:
                    syncColumn = "valsync";
                    break;
                case OrganizationSyncType.PublishedBy:
                    syncColumn = "pubsync";
                    break;
                case OrganizationSyncType.CollectionsPublishedBy:
                    syncColumn = "collectionspubsync";
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(syncType));
            }

            // infer where clause
            var whereClause = $"{syncColumn} = {Boolean.True}";

            // For ValidFor the query ends with WHERE valsync = 1.
            return GetOrganizationsByWhereClauseAsync(whereClause);
        }

        /// <inheritdoc />
        public async Task SetSyncedOrganizationsAsync(IEnumerable<string> organizationsToSync,
            OrganizationSyncType syncType)
        {
            if (organizationsToSync == null) throw new ArgumentNullException(nameof(organizationsToSync));
            // Ids are later spliced into quoted SQL lists, so any id containing a quote is
            // rejected before anything is written.
            if (organizationsToSync.Any(id => id.Contains("'")))
            {
                throw new ArgumentOutOfRangeException(nameof(organizationsToSync));
            }

            // The fixed list becomes an updater that ignores the current ids, so after the diff
            // the column holds 1 for exactly these ids.
            await UpdateSyncedOrganizationsAsync(_ => organizationsToSync, syncType).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task UpdateSyncedOrganizationsAsync(
            Func<IReadOnlyCollection<string>, IEnumerable<string>> organizationsToSyncUpdater,
            OrganizationSyncType syncType)
        {
            // The updater gets the ids currently set to 1 and returns the full wanted set, not a
            // delta.
            if (organizationsToSyncUpdater == null) throw new ArgumentNullException(nameof(organizationsToSyncUpdater));

            // get column name
            string syncColumn;
            switch (syncType)
            {
                case OrganizationSyncType.ValidFor:
                    syncColumn = "valsync";
                    break;
                case OrganizationSyncType.PublishedBy:
                    syncColumn = "pubsync";
                    break;
                case OrganizationSyncType.CollectionsPublishedBy:
                    syncColumn = "collectionspubsync";
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(syncType));
            }

            // Stays None when nothing changed, which skips the notification and sync request at
            // the end.
            var syncReason = SyncReason.None;

            // Reading the current ids and writing both updates share one transaction, so the diff
            // is applied to the same rows it was computed from.
            await Task.Run(() => Database.RunInTransaction(async tx =>
            {
                // find current
                var currentIds = await Database.ExecuteWithReader($"SELECT _id FROM orglevel WHERE {syncColumn} = {Boolean.True}",
                    r => r.GetString(0),
                    cs => cs,
                    tx).ConfigureAwait(false);

                // get updated ids
                var updatedIds = organizationsToSyncUpdater(currentIds);
                // The updater's result is spliced into SQL like the caller's list, so it gets the
                // same quote check; a throw here comes from inside the transaction.
                if (updatedIds.Any(id => id.Contains("'")))
                {
                    throw new ArgumentOutOfRangeException(nameof(organizationsToSyncUpdater),
                        "Updater returned value containing ', which isn't allowed.");
                }

                // calculate diffs
                var toAdd = updatedIds.Except(currentIds).ToList();
                // Worked case: current {A, B} and updated {B, C} give toAdd [C] and toRemove [A];
                // B is left untouched.
                var toRemove = currentIds.Except(updatedIds).ToList();

                if (toRemove.Any())
                {
                    // remove
                    syncReason |= SyncReason.DataRemoved;
                    // Removed ids are written as 2, not as the false value, so they still differ
                    // from rows never selected; DataRemoved asks the next sync to act on them.
                    var removeList = string.Join(", ", toRemove.Select(id => $"'{id}'"));

                    // removeList quotes each id, so [A, C] becomes 'A', 'C' inside the IN list.
                    await Database
                        .ExecSql(
                            $"UPDATE orglevel set {syncColumn} = {2} WHERE _id in ({removeList});",
                            tx)
                        .ConfigureAwait(false);
                }

                // Newly selected ids need data the device does not hold yet, which is why
                // DataMissing is added to the reason.
                if (toAdd.Any())
                {
                    // add
                    syncReason |= SyncReason.DataMissing;
                    var addList = string.Join(", ", toAdd.Select(id => $"'{id}'"));

                    await Database
                        .ExecSql($"UPDATE orglevel set {syncColumn} = {Boolean.True} WHERE _id in ({addList});", tx)
                        .ConfigureAwait(false);
                }
            })).ConfigureAwait(false);

            // re-trigger sync if needed
            if (syncReason != SyncReason.None)
            {
                // Notification comes before the sync request, so open streams can show the new
                // flags at once.
                _organizationsBeingSyncedChanged.OnNext(Unit.Default);
                // With both lists non-empty the request carries DataRemoved and DataMissing
                // together.
                SyncCoordinator.RequestSync(syncReason);
            }
        }

        /// <summary>
        ///     Connects organizations by selector.
        /// </summary>
        /// <param name="selector">Async selector to get organizations.</param>
        /// <param name="firstLoad">First load is completed.</param>
        /// <returns>Observable stream containing the result.</returns>
        private IObservable<IChangeSet<IOrganization, string>> ConnectOrganizationsBySelector(
            Func<Task<IReadOnlyCollection<IOrganization>>> selector, out IObservable<Unit> firstLoad)
        {
            // Each call makes its own subject, so every connection reports its own first load.
            var firstLoadSubject = new Subject<Unit>();
            firstLoad = firstLoadSubject;

            // Items are keyed by Id, so a diff between loads matches organizations by id.
            return ObservableChangeSet.Create<IOrganization, string>(cache =>
                    {
                        // Either signal re-runs the selector; SelectAndSwitch is given each new
                        // query.
                        return SyncCompleted.Merge(_organizationsBeingSyncedChanged)
                            .SelectAndSwitch(_ => selector())
                            .Do(v =>
                            {
                                // An empty result yields no change set from EditDiff, so first
                                // load is completed here; otherwise a consumer waiting on an empty
                                // table would never hear of it.
                                if (!v.Any()) firstLoadSubject.OnCompleted();
                            })
                            .Subscribe(organizations =>
                            {
                                // EditDiff compares the new list with the cache by key and emits
                                // only adds, removes and the updates the comparer reports.
                                cache.EditDiff(organizations, (o1, o2) => o1.Equals(o2));
                            });
                    }, c => c.Id)
                .Do(async v =>
                {
                    // A non-empty change set, or a sync coordinator that has already completed,
                    // ends the first load; an error or the end of the stream ends it as well.
                    if (v.Any() || SyncCoordinator.Status.HasCompleted())
                    {
                        firstLoadSubject.OnCompleted();
                    }
                }, e => { firstLoadSubject.OnError(e); }, () => { firstLoadSubject.OnCompleted(); });
        }

        /// <summary>
        ///     Finds an organization by id.
        /// </summary>
        /// <param name="organizationId">Organization id.</param>
        /// <returns>Item or null.</returns>
        private async Task<IOrganization> FindOrganizationAsync(string organizationId)
        {
            // The id is bound as a parameter; SingleOrDefault returns null when no row matches and
            // throws if several do.
            return (await Database.ExecuteWithReader(
                    "SELECT isregional, _id, parentid, name, valsync, pubsync, collectionspubsync FROM orglevel WHERE _id = ?",
                    new object[] {organizationId},
                    r => new Organization(this, r.GetInt16(0) == Boolean.True
                        , r.GetString(1)
                        , r.IsDBNull(2) ? null : r.GetString(2)
                        , r.GetString(3)
                        , r.GetInt32(4) == Boolean.True
                        , r.GetInt32(5) == Boolean.True
                        , r.GetInt32(6) == Boolean.True),
                    cs => cs)
                .ConfigureAwait(false))
                .SingleOrDefault();
        }

        /// <summary>
        ///     Gets organizations by raw where clause.
        /// </summary>
        /// <param name="whereClause">The raw where clause.</param>
        /// <returns>Collection of found organizations.</returns>
        private async Task<IReadOnlyCollection<IOrganization>> GetOrganizationsByWhereClauseAsync(string whereClause)
        {
            // A null or blank clause leaves out WHERE, so every row is returned.
            var optionalWhere = !string.IsNullOrWhiteSpace(whereClause) ? $"WHERE {whereClause}" : "";

            // The reader's results are copied into an immutable list, so callers get a fixed
            // snapshot.
            return (await Database.ExecuteWithReader(
                    "SELECT isregional, _id, parentid, name, valsync, pubsync, collectionspubsync FROM orglevel " + optionalWhere,
                    r => new Organization(this, r.GetInt16(0) == Boolean.True
                        , r.GetString(1)
                        , r.IsDBNull(2) ? null : r.GetString(2)
                        , r.GetString(3)
                        , r.GetInt32(4) == Boolean.True
                        , r.GetInt32(5) == Boolean.True
                        , r.GetInt32(6) == Boolean.True),
                    cs => cs)
                .ConfigureAwait(false)).ToImmutableList();
        }
        
        /// <summary>
        /// A snapshot of one row taken when it was read; its flags and fields do not follow later
        /// database changes.
        /// </summary>
        private class Organization : IOrganization
        {
            private readonly bool _isCollectionsPublishedBySynced;
            private readonly bool _isPublishedBySynced;
            private readonly bool _isValidForSynced;
            private readonly IOrganizationProvider _organizationProvider;

            public Organization(IOrganizationProvider organizationProvider, bool isRegion, string id, string parentId,
                string name, bool isValidForSynced, bool isPublishedBySynced, bool isCollectionsPublishedBySynced)
            {
                // Id, name and provider are required, while parentId may be null for root
                // organizations.
                _organizationProvider = organizationProvider ?? throw new ArgumentNullException(nameof(organizationProvider));
                IsRegion = isRegion;
                Id = id ?? throw new ArgumentNullException(nameof(id));
                ParentId = parentId;
                Name = name ?? throw new ArgumentNullException(nameof(name));
                _isValidForSynced = isValidForSynced;
                _isPublishedBySynced = isPublishedBySynced;
                _isCollectionsPublishedBySynced = isCollectionsPublishedBySynced;
            }

            public string Id { get; }

            public bool IsRegion { get; }

            public string Name { get; }

            public string ParentId { get; }

            public IObservable<IChangeSet<IOrganization, string>> ConnectChildren(out IObservable<Unit> firstLoad)
            {
                // Children are found through the provider with this organization's Id as parent,
                // so child streams re-query on the same triggers.
                return _organizationProvider.ConnectOrganizations(Id, out firstLoad);
            }

            /// <summary>
            /// Runs a new query on every call rather than using cached children.
            /// </summary>
            public Task<IReadOnlyCollection<IOrganization>> GetChildrenAsync() =>
                _organizationProvider.GetOrganizationsAsync(Id);

            /// <inheritdoc />
            public bool IsSynced(OrganizationSyncType syncType)
            {
                // Answers from the flags captured when the row was read, so it can lag behind a
                // later UpdateSyncedOrganizationsAsync until the stream delivers a new snapshot.
                switch (syncType)
                {
                    case OrganizationSyncType.ValidFor:
                        return _isValidForSynced;
                    case OrganizationSyncType.PublishedBy:
                        return _isPublishedBySynced;
                    case OrganizationSyncType.CollectionsPublishedBy:
                        return _isCollectionsPublishedBySynced;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(syncType), syncType, null);
                }
            }
        }

    }
}
