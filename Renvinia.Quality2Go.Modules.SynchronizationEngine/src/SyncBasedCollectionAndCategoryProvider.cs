/*
 * Exposes collections and their category trees from the local SQLite collection table as reactive
 * DynamicData streams, and records which collections are chosen for sync or favorite sync. Rows
 * are read with a WHERE clause that CollectionSqlFromQueryGenerator builds from a query, and each
 * row becomes a Collection whose child tree is parsed lazily from the treejson column. Every node
 * built is stored in the shared _index cache, so ConnectChildren can later find a parent by id.
 * Streams re-query whenever SyncCompleted fires, and the all-collections streams also re-query
 * after a local change to the sync selection. The update methods change flags in a transaction,
 * then signal the streams and ask the sync coordinator for a sync.
 */
using DynamicData;
using DynamicData.Kernel;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using static Renvinia.Quality2Go.Common.Helpers.ObservableExtensions;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class SyncBasedCollectionAndCategoryProvider : SyncBasedProviderBase, ICategoryProvider, ICollectionProvider
    {
        /// <summary>
        /// Used by the Log steps in ConnectChildren to trace parent and children updates.
        /// </summary>
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Pushed after UpdateSyncedCollectionsAsync or UpdateFavoriteCollectionsAsync changes any
        /// flag, so ConnectAllCollections re-reads without waiting for a sync to complete.
        /// </summary>
        private readonly ISubject<Unit> _collectionsBeingSyncedChanged = new Subject<Unit>();
        /// <summary>
        /// Every Collection, Category, DocumentRef and found document built in this class is added
        /// here by Id, and a later build with the same Id replaces the entry; ConnectChildren
        /// watches this cache to find a parent node.
        /// </summary>
        private readonly SourceCache<INode, string> _index = new SourceCache<INode, string>(n => n.Id);
        /// <summary>
        /// Keyed by the tuple itself, so it works as a set of favorites: a Lookup having a value
        /// means the item is a favorite.
        /// </summary>
        private readonly SourceCache<(FavoriteType type, string id), (FavoriteType type, string id)> _favorites = new SourceCache<(FavoriteType type, string id), (FavoriteType type, string id)>(v => v);
        private readonly IDocumentProvider _documentProvider;
        /// <summary>
        /// Built from _favorites, so the generated SQL can read the current favorite set.
        /// </summary>
        private readonly CollectionSqlFromQueryGenerator _querySqlGenerator;

        public SyncBasedCollectionAndCategoryProvider(SqliteDatabase database, ISyncCoordinator syncCoordinator, Serilog.ILogger logger, Renvinia.Quality2Go.Contracts.Common.Search.ISearchProvider searchProvider, IProfileService profileService, IDocumentProvider documentProvider)
          : base(database, syncCoordinator)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ = searchProvider ?? throw new ArgumentNullException(nameof(searchProvider));
            _ = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _documentProvider = documentProvider ?? throw new ArgumentNullException(nameof(documentProvider));

            // Mirrors the profile's favorites into _favorites for the lifetime of this provider;
            // the subscription is disposed with Disposables.
            _ = profileService.ConnectFavorites(out var favoriteLoaded)
              .PopulateInto(_favorites).DisposeWith(Disposables);
            // Must come after the favorites subscription is set up, because the generator is
            // handed the same cache.
            _querySqlGenerator = new CollectionSqlFromQueryGenerator(_favorites);

            // Registers collection search with the search provider: results come from
            // GetAllCollectionsAsync over all collections, counts from CountAllCollectionsAsync,
            // and a refresh is triggered by a completed sync or by any change to the favorites.
            // Neither searchProvider nor profileService is stored; they are used only here.
            _ = searchProvider.ConnectProvider<Collection>(async q => await GetAllCollectionsAsync(q, onlySynced: false).ConfigureAwait(false), CountAllCollectionsAsync,
                    SyncCompleted.Merge(_favorites.Connect().Select(_ => Unit.Default)), SearchResultsUpdater)
              .DisposeWith(Disposables);
        }

        public IObservable<IChangeSet<ICollection, string>> ConnectAllCollections(out IObservable<Unit> firstLoad) => ConnectAllCollections(onlySynced: false, out firstLoad);

        /// <summary>
        /// Streams the children of the node with parentId as an unkeyed change set. The parent must
        /// already be in _index, which happens when a collection or tree has been read. A parent
        /// that is not a Category, such as a document, yields an empty list.
        /// </summary>
        public IObservable<IChangeSet<INode>> ConnectChildren(string parentId, out IObservable<Unit> firstLoad)
        {
            // firstLoad completes once a non-empty child list arrives, or once an empty one
            // arrives after the sync coordinator has completed. An empty list seen before that
            // point leaves it open.
            var firstLoadSubject = new Subject<Unit>();
            firstLoad = firstLoadSubject;

            return ObservableChangeSet.Create<INode, string>(childrenCache =>
            {
                // On each completed sync the parent is watched afresh in _index. Its current value
                // is then mapped to its lazily parsed children.
                return SyncCompleted
                    .SelectAndSwitch(_ => _index.Watch(parentId))
                    .Log(_logger, "ParentUpdated", callerMemberName: nameof(ConnectChildren))
                    .Select(c => c.Current)
                    .SelectAndSwitch(v => (v as Category)?.GetChildrenAsync() ?? Task.FromResult<IReadOnlyList<INode>>(ImmutableList<INode>.Empty))
                    .Do(v =>
                    {
                        if (!v.Any() && !SyncCoordinator.Status.HasCompleted())
                        {
                            return; // Will trigger another refresh when the data is retrieved from the API
                        }
                        firstLoadSubject.OnCompleted();
                    }, e => firstLoadSubject.OnError(e), () => firstLoadSubject.OnCompleted())
                    .Log(_logger, "ChildrenUpdated", callerMemberName: nameof(ConnectChildren))
                    .Subscribe(children => childrenCache.EditDiff(children, (c1, c2) => c1.Equals(c2)));
            }, n => n.Id).RemoveKey();
        }

        /// <summary>
        /// Re-reads the collection from the database each time a sync completes. The value is null
        /// when no row has that id. DistinctUntilChanged drops consecutive equal results.
        /// </summary>
        public IObservable<ICollection> ConnectCollection(string id) => SyncCompleted.SelectAndSwitch(_ => FindCollectionAsync(id)).DistinctUntilChanged();

        public IObservable<IChangeSet<ICollection, string>> ConnectSyncedCollections(out IObservable<Unit> firstLoad) => ConnectAllCollections(onlySynced: true, out firstLoad);

        /// <summary>
        /// Reads once, with no extra query, filtering only on the synced facet added in
        /// GetAllCollectionsAsync.
        /// </summary>
        public async Task<IReadOnlyCollection<ICollection>> GetSyncedCollections()
        {
            return await GetAllCollectionsAsync(queryRequest: null, onlySynced: true).ConfigureAwait(false);
        }

        public async Task SetSyncedCollectionsAsync(IEnumerable<string> collectionsToSync)
        {
            _ = collectionsToSync ?? throw new ArgumentNullException(nameof(collectionsToSync));
            // Each id is later placed between single quotes in the SQL text, so ids that contain a
            // quote are rejected before any work is done.
            if (collectionsToSync.Any(id => id.Contains("'")))
            {
                throw new ArgumentOutOfRangeException(nameof(collectionsToSync));
            }

            await UpdateSyncedCollectionsAsync(_ => collectionsToSync).ConfigureAwait(false);
        }

        /// <summary>
        /// The updater receives the ids whose sync column is currently 1 and returns the desired
        /// set. Only the difference is written: with current {a, b} and desired {b, c}, a gets sync
        /// = 2 and c gets sync = 1, while b is untouched.
        /// </summary>
        public async Task UpdateSyncedCollectionsAsync(Func<IReadOnlyCollection<string>, IEnumerable<string>> collectionsToSyncUpdater)
        {
            _ = collectionsToSyncUpdater ?? throw new ArgumentNullException(nameof(collectionsToSyncUpdater));

            // Collects flags set inside the transaction lambda. It is read after the transaction
            // call returns, to decide whether anyone is notified.
            var syncReason = default(SyncReason);

            await Task.Run(() => Database.RunInTransaction(async tx =>
            {
                // Get currently sync collections
                var currentlySyncedCollectionIds = await Database.ExecuteWithReader("SELECT _id FROM collection WHERE sync = 1",
                    r => r.GetString(0), ids => ids, tx).ConfigureAwait(false);

                // Update synced collections
                var correctlySyncedCollectionIds = collectionsToSyncUpdater(currentlySyncedCollectionIds);
                // Same quote rule as SetSyncedCollectionsAsync. Here it also covers ids the
                // updater created, and throwing inside the transaction happens before any UPDATE
                // runs.
                if (correctlySyncedCollectionIds.Any(id => id.Contains("'")))
                {
                    throw new ArgumentOutOfRangeException(nameof(collectionsToSyncUpdater), "Updater returned value containing ', which isn't allowed.");
                }

                // Work out new collections to sync
                var toAdd = correctlySyncedCollectionIds.Except(currentlySyncedCollectionIds).ToList();
                // Work out collections no longer to sync
                var toRemove = currentlySyncedCollectionIds.Except(correctlySyncedCollectionIds).ToList();

                if (toRemove.Any())
                {
                    syncReason |= SyncReason.DataRemoved;
                    var toRemoveInCommaSeparatedFormat = string.Join(", ", toRemove.Select(id => @"'" + id + @"'"));
                    // Rows set to 2 no longer match the sync = 1 read, so they drop out of the
                    // synced list.
                    await Database.ExecSql(@"UPDATE collection SET sync = 2" + @" WHERE _id in (" + toRemoveInCommaSeparatedFormat + @");", tx).ConfigureAwait(false);
                }

                if (toAdd.Any())
                {
                    // Both flags can be set in one call, e.g. one id added and one removed gives
                    // DataRemoved | DataMissing.
                    syncReason |= SyncReason.DataMissing;
                    var toAddInCommaSeparatedFormat = string.Join(", ", toAdd.Select(id => @"'" + id + @"'"));
                    await Database.ExecSql(@"UPDATE collection SET sync = 1" + @" WHERE _id in (" + toAddInCommaSeparatedFormat + @");", tx).ConfigureAwait(false);
                }
            })).ConfigureAwait(false);

            // When the updater returns exactly the current set, both lists are empty and no signal
            // or sync request is sent.
            if (syncReason != default(SyncReason))
            {
                _collectionsBeingSyncedChanged.OnNext(Unit.Default);
                SyncCoordinator.RequestSync(syncReason); // Trigger a refresh in case the list has changed
            }
        }

        /// <summary>
        /// Works like UpdateSyncedCollectionsAsync, but reads and writes the favoritesync column
        /// instead of sync. It uses the same 1 and 2 values, the same quote rule and the same
        /// signals afterwards.
        /// </summary>
        public async Task UpdateFavoriteCollectionsAsync(Func<IReadOnlyCollection<string>, IEnumerable<string>> collectionsToSyncUpdater)
        {
            _ = collectionsToSyncUpdater ?? throw new ArgumentNullException(nameof(collectionsToSyncUpdater));

            var syncReason = default(SyncReason);

            await Task.Run(() => Database.RunInTransaction(async tx =>
            {
                // Get currently sync collections
                var currentlySyncedCollectionIds = await Database.ExecuteWithReader("SELECT _id FROM collection WHERE favoritesync = 1",
                    r => r.GetString(0), ids => ids, tx).ConfigureAwait(false);

                // Update synced collections
                var correctlySyncedCollectionIds = collectionsToSyncUpdater(currentlySyncedCollectionIds);
                if (correctlySyncedCollectionIds.Any(id => id.Contains("'")))
                {
                    throw new ArgumentOutOfRangeException(nameof(collectionsToSyncUpdater), "Updater returned value containing ', which isn't allowed.");
                }

                // Work out new collections to sync
                var toAdd = correctlySyncedCollectionIds.Except(currentlySyncedCollectionIds).ToList();
                // Work out collections no longer to sync
                var toRemove = currentlySyncedCollectionIds.Except(correctlySyncedCollectionIds).ToList();

                if (toRemove.Any())
                {
                    syncReason |= SyncReason.DataRemoved;
                    var toRemoveInCommaSeparatedFormat = string.Join(", ", toRemove.Select(id => @"'" + id + @"'"));
                    await Database.ExecSql(@"UPDATE collection SET favoritesync = 2" + @" WHERE _id in (" + toRemoveInCommaSeparatedFormat + @");", tx).ConfigureAwait(false);
                }

                if (toAdd.Any())
                {
                    syncReason |= SyncReason.DataMissing;
                    var toAddInCommaSeparatedFormat = string.Join(", ", toAdd.Select(id => @"'" + id + @"'"));
                    await Database.ExecSql(@"UPDATE collection SET favoritesync = 1" + @" WHERE _id in (" + toAddInCommaSeparatedFormat + @");", tx).ConfigureAwait(false);
                }
            })).ConfigureAwait(false);

            if (syncReason != default(SyncReason))
            {
                _collectionsBeingSyncedChanged.OnNext(Unit.Default);
                SyncCoordinator.RequestSync(syncReason); // Trigger a refresh in case the list has changed
            }
        }

        /// <summary>
        /// Shared by the all-collections and synced-collections streams. It re-reads on every
        /// completed sync and every local sync-selection change, and diffs the result into a cache
        /// keyed by Id.
        /// </summary>
        private IObservable<IChangeSet<ICollection, string>> ConnectAllCollections(bool onlySynced, out IObservable<Unit> firstLoad)
        {
            var firstLoadSubject = new Subject<Unit>();
            firstLoad = firstLoadSubject;

            return ObservableChangeSet.Create<ICollection, string>(cache =>
            {
                return SyncCompleted.Merge(_collectionsBeingSyncedChanged)
                    .SelectAndSwitch(_ => GetAllCollectionsAsync(queryRequest: null, onlySynced: onlySynced))
                    .Do(v =>
                    {
                        // An empty result can be final, so firstLoad is completed here too rather
                        // than waiting for items.
                        if (!v.Any())
                        {
                            firstLoadSubject.OnCompleted();
                        }
                    })
                    .Subscribe(collections => cache.EditDiff(collections, (c1, c2) => c1.Equals(c2)));
            }, c => c.Id).Do(async v =>
            {
                // After each change set, firstLoad completes if the set has items, the coordinator
                // has completed, or the collection table already holds any row. Once data exists
                // locally, a later empty filtered result is treated as loaded.
                if (v.Any() || SyncCoordinator.Status.HasCompleted() || await Database.ExecuteWithReader("SELECT COUNT(_id) FROM collection", r => r.GetInt32(0), vs => vs.Single() > 0).ConfigureAwait(false))
                {
                    firstLoadSubject.OnCompleted();
                }
            }, e => firstLoadSubject.OnError(e), () => firstLoadSubject.OnCompleted());
        }

        /// <summary>
        /// A null query passes a null term to the generator. A term it cannot map to SQL makes the
        /// count 0 instead of running a query.
        /// </summary>
        private async Task<int> CountAllCollectionsAsync(Query query)
        {
            var filterSqlWhereClause = _querySqlGenerator.GenerateWhereClause(query?.Term);
            if (filterSqlWhereClause == null)
            {
                return 0; // No sql, because a term couldn't be mapped to sql
            }

            // Reads a single row with a single COUNT value.
            return await Database.ExecuteWithReader(
                    $@"SELECT COUNT(_id) FROM {("collection")} " + filterSqlWhereClause,
                    r => r.GetInt32(0),
                    cs => cs.Single()).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses a parameterised lookup by _id. The row is built exactly as in
        /// GetAllCollectionsAsync and is also registered in _index.
        /// </summary>
        private async Task<ICollection> FindCollectionAsync(string id)
        {
            return await Database.ExecuteWithReader(
                    @"SELECT _id, title, publevel1, publevel2, publisherdisplay, sync, treejson FROM collection WHERE _id = ?",
                    new object[] { id },
                    r =>
                    {
                        var collectionId = r.GetString(0);
                        var treeJson = r.GetString(6);
                        // The treejson text is captured, and the Category's Lazy parses it only
                        // when children are first requested.
                        var collection = new Collection(collectionId, () => ParseChildrenFromJson(treeJson))
                        {
                            Title = r.GetString(1),
                            PublisherId = GetPublisherId(pubLevel1: r.GetString(2), pubLevel2: r.GetString(3)),
                            Publisher = r.GetString(4),
                            IsSynced = r.GetInt32(5) == 1,
                            IsFavorite = _favorites.Lookup((FavoriteType.Collection, collectionId)).HasValue
                        };

                        // Makes the collection findable by ConnectChildren under its id.
                        _index.AddOrUpdate(collection);

                        return collection;
                    },
                    ds => ds.FirstOrDefault()).ConfigureAwait(false);
        }

        /// <summary>
        /// When onlySynced is set, an IsSynced match on "MANUAL" is added: alone when there is no
        /// request, or ANDed onto the request's existing term with its sorting kept.
        /// </summary>
        private async Task<IReadOnlyCollection<Collection>> GetAllCollectionsAsync(QueryRequest queryRequest, bool onlySynced)
        {
            if (onlySynced)
            {
                if (queryRequest == null)
                {
                    queryRequest = new Query(term: Term.Match(WellKnownFacetNames.IsSynced, "MANUAL", FacetQueryTermOperator.Default), sorting: null);
                }
                else
                {
                    queryRequest = queryRequest.With(query: new Query(term: queryRequest.Query.Term.AndMatch(WellKnownFacetNames.IsSynced, "MANUAL", FacetQueryTermOperator.Default), sorting: queryRequest.Query.Sorting));
                }
            }

            // A null clause means the query could not be mapped to SQL, so an empty list is
            // returned without touching the database.
            var filterSqlWhereClause = _querySqlGenerator.Generate(queryRequest);
            if (filterSqlWhereClause == null)
            {
                return ImmutableList<Collection>.Empty;
            }

            return await Database.ExecuteWithReader(
                    @"SELECT _id, title, publevel1, publevel2, publisherdisplay, sync, treejson FROM collection " + filterSqlWhereClause,
                    r =>
                    {
                        var id = r.GetString(0);
                        var treeJson = r.GetString(6);
                        var collection = new Collection(id, () => ParseChildrenFromJson(treeJson))
                        {
                            Title = r.GetString(1),
                            PublisherId = GetPublisherId(pubLevel1: r.GetString(2), pubLevel2: r.GetString(3)),
                            Publisher = r.GetString(4),
                            IsSynced = r.GetInt32(5) == 1,
                            IsFavorite = _favorites.Lookup((FavoriteType.Collection, id)).HasValue
                        };

                        _index.AddOrUpdate(collection);

                        return collection;
                    },
                    cs => cs).ConfigureAwait(false);
        }

        /// <summary>
        /// The column value is first decoded and expanded by DatabaseFormatUtilities, then
        /// deserialized as a TreeNode array.
        /// </summary>
        private Task<IReadOnlyList<INode>> ParseChildrenFromJson(string encodedAndCompressedTreeJson)
        {
            var treeNodes = Json.Deserialize<TreeNode[]>(json: DatabaseFormatUtilities.DecodeAndExpand(encodedAndCompressedTreeJson));
            return ParseTreeNodes(treeNodes);
        }

        /// <summary>
        /// Prefers the second level over the first: ("A", "B") gives "B", ("A", " ") gives "A", and
        /// two blank values give null.
        /// </summary>
        private static string GetPublisherId(string pubLevel1, string pubLevel2)
        {
            if (!string.IsNullOrWhiteSpace(pubLevel2))
            {
                return pubLevel2;
            }

            if (!string.IsNullOrWhiteSpace(pubLevel1))
            {
                return pubLevel1;
            }

            return null; // We don't have it
        }

        /// <summary>
        /// Merges a page of search results into the search cache. Existing entries are updated in
        /// place so their objects and property notifications stay the same, and new ones are added.
        /// </summary>
        private static void SearchResultsUpdater(QueryRequest queryRequest, ISourceCache<Collection, string> cache, IEnumerable<Collection> results)
        {
            cache.Edit(editor =>
            {
                // Starts as every current key; each key that appears in the results is struck off,
                // leaving only entries the results no longer contain.
                var keysToRemove = editor.Keys.ToDictionary(k => k);
                foreach (var document in results)
                {
                    keysToRemove.Remove(document.Id);
                    cache.Lookup(document.Id).IfHasValue(d => d.Update(document)).Else(() => editor.AddOrUpdate(document)); // To ensure everything is up to date
                }

                // Only an initial page is a complete result. With cache {a, b, c} and initial
                // results {b, d}, b is updated, d is added, and a and c are removed. Later pages
                // only add or update.
                if (queryRequest.Reason == QueryRequestReason.InitialPage)
                {
                    editor.RemoveKeys(keysToRemove.Keys); // When we know it's the full set, remove what is left
                }
            });
        }

        /// <summary>
        /// Builds all nodes of one tree level concurrently. Task.WhenAll returns them in the order
        /// of the input array.
        /// </summary>
        private async Task<IReadOnlyList<INode>> ParseTreeNodes(TreeNode[] treeNodes)
        {
            return (await Task.WhenAll(treeNodes.Select(async treeNode =>
            {
                // A node without a document id is a category. Its nested Children array becomes
                // its own lazily parsed level, so deeper levels are parsed only when browsed.
                if (string.IsNullOrWhiteSpace(treeNode.DocId))
                {
                    var category = new Category(treeNode.Id, () => ParseTreeNodes(treeNode.Children))
                    {
                        Title = treeNode.Text,
                        Publisher = treeNode.Publisher
                        // Don't know if it is favorited
                    };

                    _index.AddOrUpdate(category);
                    return category;
                }
                else
                {
                    // A document the document provider already knows is used as is. Otherwise a
                    // lightweight DocumentRef is built from the tree text, with favorite state
                    // looked up under the Document favorite type.
                    var existingDocument = await _documentProvider.FindDocumentAsync(treeNode.DocId).ConfigureAwait(false);
                    var reference = (INode)existingDocument ?? new DocumentRef(treeNode.DocId)
                    {
                        Title = treeNode.Text,
                        Publisher = treeNode.Publisher,
                        IsFavorite = _favorites.Lookup((FavoriteType.Document, treeNode.DocId)).HasValue
                    };

                    _index.AddOrUpdate(reference);
                    return reference;
                }
            })).ConfigureAwait(false)).ToImmutableList();
        }

        /// <summary>
        /// Shape of one entry in the deserialized tree JSON. Children holds the nested entries of a
        /// category.
        /// </summary>
        private class TreeNode
        {
            public string Id { get; set; }
            public string DocId { get; set; }
            public string Text { get; set; }
            public string Publisher { get; set; }
            public TreeNode[] Children { get; set; }
        }

        /// <summary>
        /// Base for the nodes built here. Mutable properties raise ReactiveUI change notifications,
        /// LastModified is always DateTime.MinValue, and Tags is always empty.
        /// </summary>
        private abstract class Node : ReactiveObject, INode
        {
            public string Id { get; }

            private bool _isFavorite;
            public bool IsFavorite { get => _isFavorite; set => this.RaiseAndSetIfChanged(ref _isFavorite, value); }

            public DateTime LastModified { get => DateTime.MinValue; }

            private string _publisher;
            public string Publisher { get => _publisher; set => this.RaiseAndSetIfChanged(ref _publisher, value); }

            private string _publisherId;
            public string PublisherId { get => _publisherId; set => this.RaiseAndSetIfChanged(ref _publisherId, value); }

            public IReadOnlyList<ITag> Tags { get => ImmutableList<ITag>.Empty; }

            private string _title;
            public string Title { get => _title; set => this.RaiseAndSetIfChanged(ref _title, value); }

            protected Node(string id)
            {
                Id = id;
            }

            /// <summary>
            /// Copies the mutable display state from another node but never Id. An object already
            /// held by a cache or UI can take fresh data while keeping its identity.
            /// </summary>
            public virtual void Update(Node node)
            {
                Title = node.Title;
                PublisherId = node.PublisherId;
                Publisher = node.Publisher;
                IsFavorite = node.IsFavorite;
            }

            /// <summary>
            /// Gives, for example, "Category(42)" for a Category with id 42. This is the text the
            /// Log steps see.
            /// </summary>
            public override string ToString()
            {
                return GetType().Name + "(" + Id + ")";
            }
        }

        private class Category : Node, ICategory
        {
            /// <summary>
            /// The Lazy runs the factory once, and every caller of GetChildrenAsync shares that
            /// same Task and its result.
            /// </summary>
            private Lazy<Task<IReadOnlyList<INode>>> _children;

            public Category(string id, Func<Task<IReadOnlyList<INode>>> childrenFactory)
                : base(id)
            {
                if (childrenFactory == null)
                {
                    throw new ArgumentNullException(nameof(childrenFactory));
                }

                _children = new Lazy<Task<IReadOnlyList<INode>>>(childrenFactory);
            }

            public Task<IReadOnlyList<INode>> GetChildrenAsync() => _children.Value;

            /// <summary>
            /// Takes over the other node's Lazy as well, so a refreshed tree becomes visible. The
            /// cast throws if the argument is not a Category.
            /// </summary>
            public override void Update(Node node)
            {
                base.Update(node);
                _children = ((Category)node)._children;
            }
        }

        /// <summary>
        /// Stands in for a tree document that the document provider did not return. Its four
        /// category ids and names are always null.
        /// </summary>
        private class DocumentRef : Node, IDocumentRef
        {
            public string EmergencyCategoryId { get => null; }

            public string EmergencyCategoryName { get => null; }

            public string QuickguideCategoryId { get => null; }

            public string QuickguideCategoryName { get => null; }

            public DocumentRef(string id)
            : base(id)
            {
            }
        }

        /// <summary>
        /// A Category that also carries the collection's sync flag, read as true only when the sync
        /// column is 1.
        /// </summary>
        private class Collection : Category, ICollection
        {
            private bool _isSynced;

            public bool IsSynced { get => _isSynced; set => this.RaiseAndSetIfChanged(ref _isSynced, value); }

            public Collection(string id, Func<Task<IReadOnlyList<INode>>> childrenFactory)
                : base(id, childrenFactory)
            {
            }

            /// <summary>
            /// Adds IsSynced to the category update. The cast throws if the argument is not a
            /// Collection.
            /// </summary>
            public override void Update(Node node)
            {
                base.Update(node);
                IsSynced = ((Collection)node).IsSynced;
            }
        }
    }
}
