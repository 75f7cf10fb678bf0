/*
 * Serves synced documents from the local SQLite database to search, to live document lists and to
 * single-document views, and edits which documents the sync should fetch. The constructor mirrors
 * the profile's document favorites and tasks into caches, hands them to the SQL generator that
 * turns queries into WHERE clauses, and registers search callbacks that rerun whenever a sync
 * completes or either cache changes. Rows of the document table become Document objects whose HTML
 * is produced lazily by a loader delegate; list rows fetch the full row again on demand through
 * FindDocumentAsync. The two UpdateSyncedDocumentsAsync methods diff the documentrelation table
 * against a caller-supplied set inside a transaction, then request a sync when a change touches a
 * document no other relation type holds.
 */
using DynamicData;
using DynamicData.Kernel;
using Humanizer;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Common.Tags;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DbTriple = System.ValueTuple<string, string, string>;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>
    /// Database, SyncCoordinator, SyncCompleted and Disposables used below come from
    /// SyncBasedProviderBase.
    /// </summary>
    internal class SyncBasedDocumentProvider : SyncBasedProviderBase, ISyncDocumentProvider
    {
        private readonly ICultureInfoManager _cultureInfoManager;
        private readonly IHtmlProcessorManager _htmlProcessorManager;
        private readonly ILocalizer _localizer;
        private readonly DocumentSqlFromQueryGenerator _querySqlGenerator;
        private readonly ITagProvider _tagProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Ids of documents the profile marks as favorite, keyed by the id itself; filled by the
        /// constructor's pipeline and read both for IsFavorite and by the SQL generator.
        /// </summary>
        private readonly SourceCache<string, string> _favorites = new SourceCache<string, string>(v => v);
        /// <summary>
        /// Profile tasks keyed by their CacheKey, kept current by the constructor and shared with
        /// the SQL generator.
        /// </summary>
        private readonly SourceCache<ITask, string> _tasks = new SourceCache<ITask, string>(v => v.CacheKey());

        public SyncBasedDocumentProvider(
            SqliteDatabase database,
            ISyncCoordinator syncCoordinator,
            ISearchProvider searchProvider,
            IProfileService profileService,
            ICultureInfoManager cultureInfoManager,
            ILocalizer localizer,
            ITagProvider tagProvider,
            ILogger logger,
            IHtmlProcessorManager htmlProcessorManager = null)
            : base(database, syncCoordinator)
        {
            // searchProvider and profileService are only used during construction, so they are
            // checked but not stored.
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            if (profileService == null)
            {
                throw new ArgumentNullException(nameof(profileService));
            }

            _cultureInfoManager = cultureInfoManager ?? throw new ArgumentNullException(nameof(cultureInfoManager));
            _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
            _tagProvider = tagProvider ?? throw new ArgumentNullException(nameof(tagProvider));
            // The HTML processor is optional; loaders check it for null on every call.
            _htmlProcessorManager = htmlProcessorManager;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Only document favorites pass through, and each is re-keyed by its id so
            // _favorites.Lookup(documentId) answers whether a document is a favorite. The
            // subscription lives until Disposables is disposed.
            profileService.ConnectFavorites(out var favoritesRefreshed)
                .Filter(f => f.type == FavoriteType.Document)
                .Transform(f => f.id)
                .ChangeKey(id => id)
                .PopulateInto(_favorites)
                .DisposeWith(Disposables);

            profileService.ConnectTasks(out var tasksRefreshed)
                .PopulateInto(_tasks)
                .DisposeWith(Disposables);

            // Built after both pipelines are wired, and given the caches themselves so generated
            // queries can use their current contents.
            _querySqlGenerator = new DocumentSqlFromQueryGenerator(
                _favorites,
                _tasks);

            // Registers this provider for Document results: fetch, count and facet callbacks, a
            // trigger that fires on each completed sync and on any change to favorites or tasks so
            // searches rerun, and SearchResultsUpdater to merge results into the search cache.
            searchProvider.ConnectProvider<Document>(
                async queryRequest => await GetSyncedDocumentsAsync(queryRequest)
                    .ConfigureAwait(false),
                query => CountSyncedDocumentsAsync(query),
                () => GetSupportedFacets(),
                SyncCompleted
                .Merge(_favorites.Connect().Select(_ => Unit.Default))
                .Merge(_tasks.Connect().Select(_ => Unit.Default)),
                SearchResultsUpdater)
                .DisposeWith(Disposables);
        }

        /// <summary>
        /// Shape of one entry in a document's sections JSON column, filled by Json.Deserialize.
        /// </summary>
        private class Section : ISection
        {
            public string Id
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Mutable, observable view of one document row; every setter goes through
        /// RaiseAndSetIfChanged so bound views only hear about values that actually change, which
        /// lets Update refresh an instance already on screen instead of replacing it.
        /// </summary>
        private class Document : ReactiveObject, IDocument
        {
            private string _approver1;
            private string _approver2;
            private string _approverExtra;
            private string _author;
            private string _documentType;
            private string _emergencyCategoryId;
            private string _emergencyCategoryName;
            /// <summary>
            /// Produces the HTML on demand; Update replaces it so a refreshed instance reads from
            /// the newer source.
            /// </summary>
            private Func<Task<string>> _htmlLoader;
            private bool _isFavorite;
            private string _publisher;
            private string _publisherId;
            private string _quickguideCategoryId;
            private string _quickguideCategoryName;
            private IReadOnlyList<ISection> _sections;
            private string _sendRevisionsTo;
            private string _showAuthor;
            private string _status;
            private IReadOnlyList<ITag> _tags;
            private string _title;
            private string _version;

            public string Id { get; }

            public string Approver1
            {
                get => _approver1;
                set => this.RaiseAndSetIfChanged(ref _approver1, value);
            }

            public string Approver2
            {
                get => _approver2;
                set => this.RaiseAndSetIfChanged(ref _approver2, value);
            }

            public string ApproverExtra
            {
                get => _approverExtra;
                set => this.RaiseAndSetIfChanged(ref _approverExtra, value);
            }

            public string Author
            {
                get => _author;
                set => this.RaiseAndSetIfChanged(ref _author, value);
            }

            public string DocumentType
            {
                get => _documentType;
                set => this.RaiseAndSetIfChanged(ref _documentType, value);
            }

            public string EmergencyCategoryId
            {
                get => _emergencyCategoryId;
                set => this.RaiseAndSetIfChanged(ref _emergencyCategoryId, value);
            }

            public string EmergencyCategoryName
            {
                get => _emergencyCategoryName;
                set => this.RaiseAndSetIfChanged(ref _emergencyCategoryName, value);
            }

            public bool IsFavorite
            {
                get => _isFavorite;
                set => this.RaiseAndSetIfChanged(ref _isFavorite, value);
            }

            private DateTime _lastModified = DateTime.MinValue;
            public DateTime LastModified
            {
                get => _lastModified;
                set => this.RaiseAndSetIfChanged(ref _lastModified, value);
            }

            public string Publisher
            {
                get => _publisher;
                set => this.RaiseAndSetIfChanged(ref _publisher, value);
            }

            public string PublisherId
            {
                get => _publisherId;
                set => this.RaiseAndSetIfChanged(ref _publisherId, value);
            }

            public string QuickguideCategoryId
            {
                get => _quickguideCategoryId;
                set => this.RaiseAndSetIfChanged(ref _quickguideCategoryId, value);
            }

            public string QuickguideCategoryName
            {
                get => _quickguideCategoryName;
                set => this.RaiseAndSetIfChanged(ref _quickguideCategoryName, value);
            }

            /// <summary>
            /// Defaults to MaxValue, unlike LastModified and ValidFrom, so an unset revision date
            /// compares later than any parsed date.
            /// </summary>
            private DateTime _revisionDate = DateTime.MaxValue;
            public DateTime RevisionDate
            {
                get => _revisionDate;
                set => this.RaiseAndSetIfChanged(ref _revisionDate, value);
            }

            public IReadOnlyList<ISection> Sections
            {
                get => _sections;
                set => this.RaiseAndSetIfChanged(ref _sections, value);
            }

            public string SendRevisionsTo
            {
                get => _sendRevisionsTo;
                set => this.RaiseAndSetIfChanged(ref _sendRevisionsTo, value);
            }

            public string ShowAuthor
            {
                get => _showAuthor;
                set => this.RaiseAndSetIfChanged(ref _showAuthor, value);
            }

            public string Status
            {
                get => _status;
                set => this.RaiseAndSetIfChanged(ref _status, value);
            }

            public IReadOnlyList<ITag> Tags
            {
                // Never returns null: an unset list reads as an empty immutable list.
                get => _tags ?? ImmutableList<ITag>.Empty;
                set => this.RaiseAndSetIfChanged(ref _tags, value);
            }

            public string Title
            {
                get => _title;
                set => this.RaiseAndSetIfChanged(ref _title, value);
            }

            private DateTime _validFrom = DateTime.MinValue;
            public DateTime ValidFrom
            {
                get => _validFrom;
                set => this.RaiseAndSetIfChanged(ref _validFrom, value);
            }

            public string Version
            {
                get => _version;
                set => this.RaiseAndSetIfChanged(ref _version, value);
            }

            public Document(string id, Func<Task<string>> htmlLoader)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));
                _htmlLoader = htmlLoader ?? throw new ArgumentNullException(nameof(htmlLoader));
            }

            /// <summary>
            /// Each call invokes the loader afresh, so no HTML is kept on the instance.
            /// </summary>
            public Task<string> GetHtmlContentAsync()
            {
                return _htmlLoader();
            }

            public override string ToString()
            {
                // For example Document(abc).
                return GetType().Name + "(" + Id + ")";
            }

            /// <summary>
            /// Copies every property and the loader from a newer instance of the same document, so
            /// observers of this object see the change through property notifications.
            /// </summary>
            public void Update(Document document)
            {
                Title = document.Title;
                Author = document.Author;
                DocumentType = document.DocumentType;
                PublisherId = document.PublisherId;
                Publisher = document.Publisher;
                QuickguideCategoryId = document.QuickguideCategoryId;
                QuickguideCategoryName = document.QuickguideCategoryName;
                EmergencyCategoryId = document.EmergencyCategoryId;
                EmergencyCategoryName = document.EmergencyCategoryName;
                LastModified = document.LastModified;
                ValidFrom = document.ValidFrom;
                RevisionDate = document.RevisionDate;
                Approver1 = document.Approver1;
                ApproverExtra = document.ApproverExtra;
                Approver2 = document.Approver2;
                IsFavorite = document.IsFavorite;
                SendRevisionsTo = document.SendRevisionsTo;
                ShowAuthor = document.ShowAuthor;
                Sections = document.Sections;
                Status = document.Status;
                Version = document.Version;
                // Null tag entries are dropped and the rest copied into an immutable list.
                Tags = (document.Tags ?? throw new ArgumentNullException(nameof(document.Tags))).Where(v => v != null).ToImmutableList();
                _htmlLoader = document._htmlLoader;
            }
        }

        /// <summary>
        /// Exposes every synced document (a null query) as a live change set keyed by Id. firstLoad
        /// completes once the first usable result is known: an empty result, a change set with
        /// items, or any change set after the coordinator reports completion; errors and completion
        /// of the stream are forwarded to it.
        /// </summary>
        public IObservable<IChangeSet<IDocument, string>> ConnectSyncedDocuments(out IObservable<Unit> firstLoad)
        {
            // Rx ignores OnCompleted after the first call, so each trigger below can complete the
            // subject without checking.
            var fl = new Subject<Unit>();
            firstLoad = fl;

            return ObservableChangeSet.Create<IDocument, string>(
                cache =>
                    SyncCompleted
                    .SelectAndSwitch(_ => GetSyncedDocumentsAsync(null))
                    .Do(v =>
                    {
                        // An empty result may produce no change set at all, so firstLoad is
                        // completed here as well.
                        if (!v.Any())
                        {
                            fl.OnCompleted();
                        }
                    })
                    .Subscribe(documents =>
                    {
                        // EditDiff compares incoming documents with cached ones using Equals and
                        // adds, updates or removes entries so the cache matches this list.
                        cache.EditDiff(documents, (d1, d2) => d1.Equals(d2));
                    }),
                c => c.Id)
            .Do(
                v =>
                {
                    // An empty change set still completes firstLoad once the coordinator reports a
                    // completed sync, so callers are not left waiting.
                    if (v.Any() || SyncCoordinator.Status.HasCompleted())
                    {
                        fl.OnCompleted();
                    }
                },
                e => fl.OnError(e),
                () => fl.OnCompleted());
        }

        /// <summary>
        /// Emits the lookup result for documentId after each completed sync; DistinctUntilChanged
        /// drops consecutive equal results.
        /// </summary>
        public IObservable<IDocumentOption> ConnectToDocument(string documentId, bool downloadIfMissing = false)
        {
            if (string.IsNullOrWhiteSpace(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            return SyncCompleted
                .SelectAndSwitch(_ =>
                {
                    var task = FindDocumentAsync(documentId, downloadIfMissing);
                    // The flag is captured by the lambda and cleared after the first lookup, so
                    // only the first emission can request a download; later syncs only look the
                    // document up.
                    downloadIfMissing = false;
                    return task;
                })
                .DistinctUntilChanged();
        }

        public async Task<IDocument> FindDocumentAsync(string documentId)
        {
            // Runs the lookup on the thread pool without downloading and returns the document only
            // for DocumentFound; any other outcome gives null.
            return ((await Task.Run(() => FindDocumentAsync(documentId, false))
                .ConfigureAwait(false)) as DocumentFound)?.Document;
        }

        /// <summary>
        /// Replaces the set of (document id, file path) pairs held under relationType. The updater
        /// receives the current pairs and returns the wanted ones; the two sets are diffed and
        /// applied in one transaction, and afterwards a sync is requested with DataRemoved,
        /// DataMissing or both when a change affects a pair no other relation type holds.
        /// </summary>
        public async Task UpdateSyncedDocumentsAsync(
            Func<IReadOnlyCollection<(string Id, string FilePath)>, IEnumerable<(string Id, string FilePath)>> documentsToSyncUpdater,
            int relationType)
        {
            // Set inside the transaction callback and read only after the transaction call has
            // been awaited.
            var syncReason = SyncReason.None;
            await Database.RunInTransaction(
                async tx =>
                {
                    // Pairs currently held under relationType; this collection is what the updater
                    // receives.
                    var syncedDueToRelation = await Database.ExecuteWithReader(
                        $"SELECT docid, dbfilepath FROM documentrelation " +
                        $"WHERE reltype = {relationType}",
                        r => (r.GetString(0), r.GetString(1)),
                        cs => cs,
                        tx)
                    .ConfigureAwait(false);

                    _logger.Information("syncedDueToRelation: {syncedDueToRelation}", syncedDueToRelation);

                    // Pairs held by other relation types, as a dictionary so the checks below are
                    // keyed by the whole (id, path) pair; the same id with a different path does
                    // not count as held.
                    var syncedDueToOther = await Database.ExecuteWithReader(
                        $"SELECT docid, dbfilepath FROM documentrelation " +
                        $"WHERE reltype != {relationType}",
                        r => (r.GetString(0), r.GetString(1)),
                        cs => cs.ToImmutableDictionary(k => k),
                        tx)
                    .ConfigureAwait(false);

                    // Blank paths become null and duplicates are dropped, so they compare equal to
                    // stored rows with no path. Example: (C, "  ") becomes (C, null).
                    var documents = documentsToSyncUpdater(syncedDueToRelation)
                        .Select(t => (t.Item1, string.IsNullOrWhiteSpace(t.Item2) ? null : t.Item2))
                        .Distinct()
                        .ToList();

                    // Checked before any delete or upsert runs, so a rejected result changes no
                    // row through this callback.
                    if (documents.Any(d => d.Item1.Contains("'")))
                    {
                        throw new ArgumentOutOfRangeException(nameof(documentsToSyncUpdater), "Updater returned value containing ', which isn't allowed.");
                    }

                    // Example: current {(A,p1),(B,null)} and wanted {(A,p1),(C,null)} give toAdds
                    // {(C,null)} and toRemoves {(B,null)}; (A,p1) is left alone.
                    var toAdds = documents.Except(syncedDueToRelation).Distinct().ToList();
                    var toRemoves = syncedDueToRelation.Except(documents).Distinct().ToList();

                    foreach (var toRemove in toRemoves)
                    {
                        // A missing path must be matched with IS NULL, because "= ?" with a null
                        // argument matches no row in SQL.
                        var (selectClause, args) = !string.IsNullOrEmpty(toRemove.Item2)
                            ? (" AND dbfilepath = ?", new object[] { toRemove.Item1, toRemove.Item2 })
                            : (" AND dbfilepath IS NULL", new object[] { toRemove.Item1 });

                        await Database.Delete(
                            "documentrelation",
                            $"docid = ?{selectClause} AND reltype = {relationType}",
                            args,
                            tx)
                        .ConfigureAwait(false);

                        // The document might still be referenced from another row, if it's synced in another way
                        if (!syncedDueToOther.ContainsKey(toRemove))
                        {
                            // Removing a document that no other relation holds also deletes its
                            // document row and marks the sync as DataRemoved.
                            syncReason |= SyncReason.DataRemoved;

                            await Database.Delete(
                                "document",
                                "_id = ?",
                                new object[] { toRemove.Item1 },
                                tx);
                        }

                    }

                    foreach (var add in toAdds)
                    {
                        // Only a pair new to every relation type may be absent locally, so only
                        // that raises DataMissing.
                        if (!syncedDueToOther.ContainsKey(add))
                        {
                            syncReason |= SyncReason.DataMissing;
                        }

                        // docid and relid both carry the document id; the path may be null.
                        var cv = new ContentValues();
                        cv.Put("docid", add.Item1);
                        cv.Put("relid", add.Item1);
                        cv.Put("dbfilepath", add.Item2);
                        cv.Put("reltype", relationType);

                        await Database.Upsert(
                            "documentrelation",
                            "_id",
                            cv,
                            tx)
                        .ConfigureAwait(true);
                    }
                })
            .ConfigureAwait(false);

            // Requested only after the transaction call has finished, and only when some change
            // set a flag.
            if (syncReason != SyncReason.None)
            {
                SyncCoordinator.RequestSync(syncReason);
            }
        }

        /// <summary>
        /// Same diff-and-apply pattern for plain document ids under relation type 4, run on the
        /// thread pool. Unlike the tuple overload, ids are used as returned, with no trimming or
        /// null mapping.
        /// </summary>
        public async Task UpdateSyncedDocumentsAsync(
            Func<IReadOnlyCollection<string>, IEnumerable<string>> documentsToSyncUpdater)
        {
            const int relationType = 4;

            if (documentsToSyncUpdater == null)
            {
                throw new ArgumentNullException(nameof(documentsToSyncUpdater));
            }

            var syncReason = SyncReason.None;
            await Task.Run(() =>
                Database.RunInTransaction(
                    async tx =>
                    {
                        var syncedDueToRelation = await Database.ExecuteWithReader(
                            $"SELECT docid FROM documentrelation " +
                            $"WHERE reltype = {relationType}",
                            r => r.GetString(0),
                            cs => cs,
                            tx)
                        .ConfigureAwait(false);

                        var syncedDueToOther = await Database.ExecuteWithReader(
                            $"SELECT docid FROM documentrelation " +
                            $"WHERE reltype != {relationType}",
                            r => r.GetString(0),
                            cs => cs.ToImmutableDictionary(k => k),
                            tx)
                        .ConfigureAwait(false);

                        var documents = documentsToSyncUpdater(syncedDueToRelation).ToList();

                        if (documents.Any(id => id.Contains("'")))
                        {
                            throw new ArgumentOutOfRangeException(nameof(documentsToSyncUpdater), "Updater returned value containing ', which isn't allowed.");
                        }

                        // Except yields distinct values, so a repeated id is added once. Example:
                        // current {A,B} and wanted {B,C,C} give toAdds {C} and toRemoves {A}.
                        var toAdds = documents.Except(syncedDueToRelation);
                        var toRemoves = syncedDueToRelation.Except(documents);

                        foreach (var toRemove in toRemoves)
                        {
                            // The documentrelation row is always removed. The document row itself
                            // is left for the sync to clean up via DataRemoved.
                            if (!syncedDueToOther.ContainsKey(toRemove))
                            {
                                syncReason |= SyncReason.DataRemoved;
                            }

                            // Rows are matched on relid, which this method always writes equal to
                            // docid.
                            await Database.Delete(
                                "documentrelation",
                                $"relid = ? AND reltype = {relationType}",
                                new object[] { toRemove },
                                tx)
                            .ConfigureAwait(false);
                        }

                        foreach (var toAdd in toAdds)
                        {
                            // A DataMissing sync is requested only for ids that no other relation
                            // type already holds.
                            if (!syncedDueToOther.ContainsKey(toAdd))
                            {
                                syncReason |= SyncReason.DataMissing;
                            }

                            var cv = new ContentValues();
                            cv.Put("docid", toAdd);
                            cv.Put("relid", toAdd);
                            cv.Put("reltype", relationType);

                            await Database.Upsert(
                                "documentrelation",
                                "_id",
                                cv,
                                tx)
                            .ConfigureAwait(true);
                        }
                    }))
            .ConfigureAwait(false);

            if (syncReason != SyncReason.None)
            {
                SyncCoordinator.RequestSync(syncReason);
            }
        }

        /// <summary>
        /// The second level takes priority over the first. Both blank or whitespace means Region.
        /// This mirrors GetPublisherId.
        /// </summary>
        internal PublisherLevel GetPublisherLevel(string publisherLevel1, string publisherLevel2)
        {
            if (!string.IsNullOrWhiteSpace(publisherLevel2))
            {
                return PublisherLevel.Department;
            }

            if (!string.IsNullOrWhiteSpace(publisherLevel1))
            {
                return PublisherLevel.Hospital;
            }

            return PublisherLevel.Region;
        }

        /// <summary>
        /// Counts documents matching only the query's term; a null clause from the generator is
        /// answered with 0 without touching the database.
        /// </summary>
        private async Task<int> CountSyncedDocumentsAsync(Query query)
        {
            var filter = _querySqlGenerator.GenerateWhereClause(query?.Term);
            if (filter == null)
            {
                return 0;
            }

            return await Database.ExecuteWithReader(
                $"SELECT COUNT(_id) FROM document {filter}",
                r => r.GetInt32(0),
                cs => cs.Single())
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up one document by id and reports DocumentFound, DocumentNotFound or, when asked
        /// to download a missing one, SynchronizationInProgress. Ids starting with meta: name a
        /// setup document by title instead of a document row.
        /// </summary>
        private async Task<IDocumentOption> FindDocumentAsync(string documentId, bool downloadIfMissing)
        {
            if (string.IsNullOrWhiteSpace(documentId))
            {
                throw new ArgumentNullException(nameof(documentId));
            }

            Document document;

            if (documentId.StartsWith("meta:"))
            {
                // Setup documents are never requested through the sync.
                downloadIfMissing = false;

                // Takes the segment after the first colon: meta:Welcome gives Welcome, and a bare
                // meta: falls back to an empty title.
                var title = documentId.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1)
                    .FirstOrDefault() ?? "";
                var language = GetMetaDocumentLanguage();

                // The title is matched with LIKE, so SQL LIKE rules apply, including SQLite's
                // case-insensitive matching of ASCII letters.
                document = await Database.ExecuteWithReader(
                    "SELECT id, title, language, html FROM appsetupdocument WHERE title LIKE ?",
                    new object[] { title },
                    r =>
                    {
                        var id = r.GetString(0);
                        var documentTitle = r.GetString(1);
                        var documentLanguage = r.GetString(2);
                        var html = r.GetString(3);

                        return new Document(
                            id,
                            async () =>
                            {
                                // Decoding happens lazily on each call, always from the stored
                                // html.
                                var decodedHtml = DatabaseFormatUtilities.DecodeAndExpand(html);

                                // Without a processor the decoded HTML is returned as is.
                                if (_htmlProcessorManager is null)
                                {
                                    return decodedHtml;
                                }
                                return await _htmlProcessorManager.Process(documentId: documentId, html: decodedHtml).ConfigureAwait(false);
                            })
                        {
                            Title = documentTitle,
                            PublisherId = documentLanguage
                        };
                    },
                    ds => ds.FirstOrDefault(d => StringComparer.OrdinalIgnoreCase.Equals(d.PublisherId, language))
                         ?? ds.FirstOrDefault())
                .ConfigureAwait(false);
            }
            else
            {
                // The reader callback is async, so the selected value is a Task<Document>, or null
                // when no row has this id; it is awaited below.
                var documentTask = await Database.ExecuteWithReader(
                    @"SELECT _id, name, publisher, publevel1, publevel2,
                     html, template, quickguidecategoryid, quickguidecategory,
                     emergencycategoryid, emergencycategory, lastmodified, author,
                    validfrom, revisiondate, approver1, approverextra, approver2,
                     sendrevisionsto, showauthor, sections, status,version FROM document WHERE _id = ?",
                    new object[] { documentId },
                    async r =>
                    {
                        var id = r.GetString(0);
                        var name = r.GetString(1);
                        var publisher = r.GetString(2);
                        var publisherLevel1 = r.GetString(3);
                        var publisherLevel2 = r.GetString(4);
                        var html = r.GetString(5);
                        var template = r.GetString(6);
                        var quickguideCategoryId = r.GetString(7);
                        var quickguideCategoryName = r.GetString(8);
                        var emergencyCategoryId = r.GetString(9);
                        var emergencyCategoryName = r.GetString(10);
                        var lastModified = ParseDateTimeFromDb(r.GetString(11));
                        var author = r.GetString(12);
                        var validFrom = ParseDateTimeFromDb(r.GetString(13));
                        var revisionDate = ParseDateTimeFromDb(r.GetString(14));
                        var approver1 = r.GetString(15);
                        var approverExtra = r.GetString(16);
                        var approver2 = r.GetString(17);
                        var sendRevisionsTo = r.GetString(18);
                        var showAuthor = r.GetString(19);
                        var sections = r.GetString(20);
                        var status = r.GetString(21);
                        var version = r.GetString(22);
                        // Tags depend on the template and on the publisher level derived from the
                        // two level columns.
                        var tags = await _tagProvider.CreateAsync(
                            template,
                            GetPublisherLevel(publisherLevel1, publisherLevel2))
                        .ConfigureAwait(false);

                        // Captures this row's raw html; decoding and processing run again on every
                        // loader call.
                        return new Document(
                            id,
                            async () =>
                            {
                                var decodedHtml = DatabaseFormatUtilities.DecodeAndExpand(html);

                                if (_htmlProcessorManager is null)
                                {
                                    return decodedHtml;
                                }
                                return await _htmlProcessorManager.Process(documentId: documentId, html: decodedHtml).ConfigureAwait(false);
                            })
                        {
                            Title = name,
                            PublisherId = GetPublisherId(publisherLevel1, publisherLevel2),
                            Publisher = publisher,
                            QuickguideCategoryId = quickguideCategoryId,
                            QuickguideCategoryName = quickguideCategoryName,
                            EmergencyCategoryId = emergencyCategoryId,
                            EmergencyCategoryName = emergencyCategoryName,
                            LastModified = lastModified,
                            Tags = tags.ToImmutableList(),
                            Author = author,
                            DocumentType = template,
                            ValidFrom = validFrom,
                            RevisionDate = revisionDate,
                            Approver1 = approver1,
                            ApproverExtra = approverExtra,
                            Approver2 = approver2,
                            IsFavorite = _favorites.Lookup(id).HasValue,
                            SendRevisionsTo = sendRevisionsTo,
                            ShowAuthor = showAuthor,
                            Sections = sections != null
                                        ? Json.Deserialize<List<Section>>(sections)
                                        ?? new List<Section>()
                                        : new List<Section>(),
                            Status = status,
                            Version = version
                        };
                    },
                    ds => ds.FirstOrDefault())
                    .ConfigureAwait(false);

                document = documentTask == null
                    ? null
                    : await documentTask.ConfigureAwait(false);
            }

            // With downloadIfMissing, the id is appended to the relation-4 set; that call requests
            // a DataMissing sync only when the id was held by no relation, yet the caller is told
            // a sync is in progress in every such case.
            if (document == null)
            {
                if (downloadIfMissing)
                {
                    await UpdateSyncedDocumentsAsync(syncedDocuments => syncedDocuments.Concat(new[] { documentId }))
                        .ConfigureAwait(false);

                    return new SynchronizationInProgress();
                }

                return new DocumentNotFound();
            }

            return new DocumentFound(document);
        }

        /// <summary>
        /// Returns the language part of the current culture name; en-US gives en.
        /// </summary>
        private string GetMetaDocumentLanguage()
        {
            return _cultureInfoManager.GetCurrentCultureInfo().Name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).First();
        }

        /// <summary>
        /// Builds five search facets from the database: quickguide categories, emergency
        /// categories, templates, publishing organisation and organisations referenced by relation
        /// type 1.
        /// </summary>
        private async Task<IReadOnlyCollection<Facet>> GetSupportedFacets()
        {
            // Organisation levels keyed by id; the local functions below walk parent links through
            // this map.
            var organizationMap = await Database.ExecuteWithReader(
                "SELECT _id, parentid, name FROM orglevel",
                r => (Id: r.GetString(0), ParentId: r.GetString(1), Name: r.GetString(2)),
                vs => vs.ToImmutableDictionary(v => v.Id))
            .ConfigureAwait(false);

            // Joins names from the root down with '>', stopping at the first id not in the map.
            // Example: A (parent outside the map, named North) and B (parent A, named Ward) give
            // North>Ward for B; were A's id 0000, it would give 0North>Ward.
            string GetPath(string id)
            {
                if (!organizationMap.TryGetValue(id, out var value))
                {
                    return null;
                }

                var parentPath = GetPath(value.ParentId);

                return parentPath == null
                    ? ((id == "0000" ? "0" : "") + value.Name)
                    : parentPath + ">" + value.Name;
            }

            // Lists the (id, parent id, name) triples from the root down to and including id.
            IEnumerable<DbTriple> GetFullPath(string id)
            {
                if (!organizationMap.TryGetValue(id, out var value))
                {
                    return Enumerable.Empty<DbTriple>();
                }

                return GetFullPath(value.ParentId).Concat(new DbTriple[] { value });
            }

            // Drops the last triple, leaving only the ancestors of id.
            IEnumerable<DbTriple> GetPathPath(string id)
            {
                return GetFullPath(id).SkipLast(1);
            }

            // Pairs the ancestors' names, joined by Humanizer into an English list (two names
            // become "North and East"), with the raw triples.
            object GetHumanizableListItOriginatesFrom(string id)
            {
                var parts = GetPathPath(id).ToImmutableList();
                return new
                {
                    Humanized = parts.Select(o => o.Item3).Humanize(),
                    Parts = parts
                };
            }

            // A document may list several categories as semicolon-separated ids and names that are
            // paired by position; Zip stops at the shorter list. Example: ids q1;q2 with names
            // Alpha;Beta give (q1, Alpha) and (q2, Beta). Distinct merges pairs repeated across
            // documents.
            async Task<Facet> GetQuickguideCategoryFacetAsync() => Facet.FromValues(
                WellKnownFacetNames.QuickguideCategory,
                await Database.ExecuteWithReader(
                    "SELECT DISTINCT quickguidecategoryid, quickguidecategory FROM document WHERE quickguidecategoryid IS NOT NULL " +
                    "   AND quickguidecategoryid != ''",
                    r => (r.GetString(0), r.GetString(1)),
                    vs => vs.Where(
                        v => !string.IsNullOrWhiteSpace(v.Item1))
                        .SelectMany(
                            v => v.Item1.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Zip(v.Item2.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), (id, name) => (id, name)))
                        .Distinct()
                        .Select(v => new FacetValue(v.id, v.name))
                        .ToImmutableList())
                        .ConfigureAwait(false),
                true);

            // Rows with a blank id are dropped; each remaining id is passed with its name.
            async Task<Facet> GetEmergencyCategoryFacetAsync() => Facet.FromValues(
                WellKnownFacetNames.EmergencyCategory,
                await Database.ExecuteWithReader(
                    "SELECT DISTINCT emergencycategoryid, emergencycategory FROM document",
                    r => (r.GetString(0), r.GetString(1)),
                    vs => vs.Where(v => !string.IsNullOrWhiteSpace(v.Item1))
                        .Select(v => new FacetValue(v.Item1, v.Item2))
                        .ToImmutableList())
                    .ConfigureAwait(false),
                true);

            // Each non-blank template string serves as both arguments of its FacetValue.
            async Task<Facet> GetTemplateFacetAsync() => Facet.FromValues(
                WellKnownFacetNames.DocumentType,
                await Database.ExecuteWithReader(
                    "SELECT DISTINCT template FROM document",
                    r => r.GetString(0),
                    vs => vs.Where(v => !string.IsNullOrWhiteSpace(v))
                        .Select(v => new FacetValue(v, v))
                        .ToImmutableList())
                    .ConfigureAwait(false),
                true);

            // Uses the same priority as GetPublisherId, level 2 before level 1, but blank or null
            // levels fall back to 0000 rather than null; ids missing from the organisation map are
            // dropped. Each value also carries its GetPath string and its ancestors.
            async Task<Facet> GetPublishedByOrgFacetAsync()
            {
                var values = await Database.ExecuteWithReader(
                    "SELECT DISTINCT coalesce(nullif(publevel2, ''), nullif(publevel1, ''), '0000') AS publevel FROM document WHERE publevel IS NOT NULL",
                    r => (r.GetString(0), organizationMap.ContainsKey(r.GetString(0)) ? organizationMap[r.GetString(0)].Name : null),
                    vs => vs.Where(v => v.Item2 != null))
                    .ConfigureAwait(false);

                return Facet.FromValues(
                    WellKnownFacetNames.PublishedByOrganization,
                    values.Select(p => new FacetValue(p.Item1, p.Item2, GetPath(p.Item1), GetHumanizableListItOriginatesFrom(p.Item1))),
                    false);
            }

            // Organisations joined to documentrelation rows of relation type 1, with the same path
            // data as the published facet.
            async Task<Facet> GetValidForOrgFacetAsync()
            {
                var values = await Database.ExecuteWithReader(
                    "SELECT DISTINCT o._id, o.name FROM orglevel AS o JOIN documentrelation AS d   ON o._id = d.relid " +
                    "WHERE d.reltype = 1",
                    r => (r.GetString(0), r.GetString(1)),
                    vs => vs)
                    .ConfigureAwait(false);

                return Facet.FromValues(
                    WellKnownFacetNames.ValidForOrganization,
                    values.Select(p => new FacetValue(p.Item1, p.Item2, GetPath(p.Item1), GetHumanizableListItOriginatesFrom(p.Item1))),
                    false);
            }

            // The five queries run concurrently; the result array keeps this order.
            return await Task.WhenAll(
                    GetQuickguideCategoryFacetAsync(),
                    GetEmergencyCategoryFacetAsync(),
                    GetTemplateFacetAsync(),
                    GetPublishedByOrgFacetAsync(),
                    GetValidForOrgFacetAsync())
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the generated WHERE clause against the document table and builds a Document per
        /// row; a null clause returns an empty list without a query. The html column is not
        /// selected here, so each list document's loader looks the full row up again when asked.
        /// </summary>
        private async Task<IReadOnlyList<Document>> GetSyncedDocumentsAsync(QueryRequest queryRequest)
        {
            var filter = _querySqlGenerator.Generate(queryRequest);
            if (filter == null)
            {
                return ImmutableList<Document>.Empty;
            }

            // The reader yields one Task<Document> per row, since tag creation is async;
            // Task.WhenAll awaits them all and returns them in row order.
            return await Task.WhenAll(await Database.ExecuteWithReader(
                @"SELECT _id, name, publisher, publevel1, publevel2,
                     template, quickguidecategoryid, quickguidecategory,
                     emergencycategoryid, emergencycategory, lastmodified, author,
                     validfrom, revisiondate, approver1, approverextra, approver2,
                     sendrevisionsto, showauthor, sections, status, version FROM document " + filter,
                async r =>
                 {
                     var id = r.GetString(0);
                     var name = r.GetString(1);
                     var publisher = r.GetString(2);
                     var publisherLevel1 = r.GetString(3);
                     var publisherLevel2 = r.GetString(4);
                     var template = r.GetString(5);
                     var quickguideCategoryId = r.GetString(6);
                     var quickguideCategoryName = r.GetString(7);
                     var emergencyCategoryId = r.GetString(8);
                     var emergencyCategoryName = r.GetString(9);
                     var lastModified = ParseDateTimeFromDb(r.GetString(10));
                     var author = r.GetString(11);
                     var validFrom = ParseDateTimeFromDb(r.GetString(12));
                     var revisionDate = ParseDateTimeFromDb(r.GetString(13));
                     var approver1 = r.GetString(14);
                     var approverExtra = r.GetString(15);
                     var approver2 = r.GetString(16);
                     var sendRevisionsTo = r.GetString(17);
                     var showAuthor = r.GetString(18);
                     var sections = r.GetString(19);
                     var status = r.GetString(20);
                     var version = r.GetString(21);
                     var tags = await _tagProvider.CreateAsync(
                        template,
                        GetPublisherLevel(publisherLevel1, publisherLevel2))
                    .ConfigureAwait(false);

                     return new Document(
                         id,
                         async () =>
                         {
                             // Reads the document again on each call, so the HTML reflects the row
                             // at that moment; a row deleted since the list was built yields the
                             // localized not-found text.
                             var docOption = await FindDocumentAsync(id, downloadIfMissing: false).ConfigureAwait(false);
                             string returnHtml;

                             switch (docOption)
                             {
                                 case DocumentNotFound _:
                                     // Localizer keys are the class name and the option type name
                                     // joined by an underscore.
                                     returnHtml = _localizer[nameof(SyncBasedDocumentProvider) + "_" + nameof(DocumentNotFound)];
                                     break;

                                 case SynchronizationInProgress _:
                                     returnHtml = _localizer[nameof(SyncBasedDocumentProvider) + "_" + nameof(SynchronizationInProgress)];
                                     break;

                                 case DocumentFound found:
                                     // The found document's own loader already applies the
                                     // processor.
                                     returnHtml = await found.Document.GetHtmlContentAsync().ConfigureAwait(false);

                                     break;

                                 default:
                                     // Any other IDocumentOption type is unexpected here.
                                     throw new Exception("Unknown document option encountered");
                             }

                             return returnHtml;
                         })
                     {
                         Title = name,
                         PublisherId = GetPublisherId(publisherLevel1, publisherLevel2),
                         Publisher = publisher,
                         QuickguideCategoryId = quickguideCategoryId,
                         QuickguideCategoryName = quickguideCategoryName,
                         EmergencyCategoryId = emergencyCategoryId,
                         EmergencyCategoryName = emergencyCategoryName,
                         LastModified = lastModified,
                         Tags = tags.ToImmutableList(),
                         Author = author,
                         DocumentType = template,
                         ValidFrom = validFrom,
                         RevisionDate = revisionDate,
                         Approver1 = approver1,
                         ApproverExtra = approverExtra,
                         Approver2 = approver2,
                         IsFavorite = _favorites.Lookup(id).HasValue,
                         SendRevisionsTo = sendRevisionsTo,
                         ShowAuthor = showAuthor,
                         Sections = sections != null
                                     ? Json.Deserialize<List<Section>>(sections)
                                     ?? new List<Section>()
                                     : new List<Section>(),
                         Status = status,
                         Version = version
                     };
                 },
                    cs => cs)
                .ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Level 2 wins over level 1, and both blank gives null. Example: ("H1", " ") gives H1.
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

            return null;
        }

        /// <summary>
        /// Accepts only day-month-year joined by hyphens with a four-digit year, read as local
        /// time; null, empty or any other form gives MinValue.
        /// </summary>
        private static DateTime ParseDateTimeFromDb(string str)
        {
            if (DateTime.TryParseExact(
                s: str,
                format: "dd-MM-yyyy",
                provider: CultureInfo.InvariantCulture,
                style: DateTimeStyles.AssumeLocal,
                result: out var result))
            {
                return result;
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Merges one page of results into the search cache while keeping existing Document
        /// instances: known ids are updated in place and new ids are added.
        /// </summary>
        private static void SearchResultsUpdater(QueryRequest queryRequest, ISourceCache<Document, string> cache, IEnumerable<Document> results)
        {
            cache.Edit(editor =>
            {
                // Starts with every cached key; each returned id is struck off, leaving those
                // absent from the results.
                var ids = editor.Keys.ToDictionary(k => k);

                foreach (var document in results)
                {
                    ids.Remove(document.Id);

                    // An existing instance is updated rather than replaced, so views bound to it
                    // refresh through property notifications.
                    cache.Lookup(document.Id).IfHasValue(d =>
                    {
                        d.Update(document);
                    })
                    .Else(() =>
                    {
                        editor.AddOrUpdate(document);
                    });
                }

                // Only a fresh first page prunes entries it no longer contains; later pages add or
                // update, so earlier pages stay.
                if (queryRequest.Reason == QueryRequestReason.InitialPage)
                {
                    editor.RemoveKeys(ids.Keys);
                }
            });
        }
    }
}
