/*
 * Pulls organisation levels, collections, templates, app setup documents, local additions and
 * documents from server endpoints and mirrors them into the local database through DataProvider,
 * reporting progress to an observer. SyncAsync drives one run in a fixed order: app files, then
 * the organisation tree and collections, then templates and documents. SyncDocs first applies
 * deselections and then calls SyncLevel for every selected level or collection and SyncDocument
 * for single relations. It ends by removing documents left with no relation. Most table syncs
 * follow one pattern: read the local ids, fetch from the server (usually with a stored date),
 * queue insert or update operations, apply them in a batch, then delete local ids the server did
 * not return. The fields alldocs, newdocs and the totals are shared run state, the static
 * cancelrequested flag is polled between steps, and login status changes zero the per-level sync
 * times.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Serilog;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{    
    /// <summary>
    /// Keeps one run's state in instance fields (alldocs, newdocs, the totals and
    /// _progressReporter), so two SyncAsync calls on the same instance running at once would share
    /// and overwrite that state; Dispose releases the login subscription and the HttpClient.
    /// </summary>
    class SynchronizeDataService : IDisposable
    {
        public const int SYNCRONIZE_NOTIFICATION_ID = 1;
        /// <summary>
        /// Preference keys. PREFERENCE_LASTSYNC holds the run's start time in Unix milliseconds
        /// after success, or SYNC_STATUS_CANCELLED or SYNC_STATUS_FAILED otherwise; the org,
        /// collection and template keys hold the start time of the run that last finished that step
        /// and are sent as its date parameter.
        /// </summary>
        public const string PREFERENCE_LASTSYNC = "lastsync";
        public const string PREFERENCE_LASTCOLLECTIONSSYNC = "lastcolsync";
        public const string PREFERENCE_LASTORGANIZATIONSYNC = "lastorgsync";
        public const string PREFERENCE_LASTTEMPLATESYNC = "lasttemplatesync";
        public const string PREFERENCE_SYNCACTIVE = "syncactive";
        /// <summary>
        /// SYNC_STATUS_TIME is both the preference key for the run duration in milliseconds and the
        /// name of the collection table's sync time column used by SyncLevel, HandleDeselections
        /// and ResetSynctimes, so changing its value affects both uses.
        /// </summary>
        public const string SYNC_STATUS_TIME = "synctime";
        public const string SYNC_STATUS_INSERTED = "syncinserted";
        public const string SYNC_STATUS_UPDATED = "syncupdated";
        public const string SYNC_STATUS_DELETED = "syncdeleted";
        public const string SYNC_STATUS_DOCCOUNT = "syncdoccount";
        
        // Parameters for service.
        public const string SYNCRONIZE_SHOW_NOTIFICATION = "shownotification";
        /// <summary>
        /// The SYNC_TYPE values select the steps SyncAsync runs: app files for APPSETUP, ALL and
        /// SCHEDULED; org and collections for ORG, ALL and SCHEDULED; templates and documents only
        /// for ALL and SCHEDULED. SCHEDULED also checks network and Wi-Fi first, and ORG alone
        /// reads SelectAllLevelsForSync.
        /// </summary>
        public const string SYNCRONIZE_TYPE = "synctype";
        public const string SYNCRONIZE_DOCUMENT_ID = "syncdocid";
        public const int SYNC_TYPE_APPSETUP = 0;
        public const int SYNC_TYPE_ORG = 1;
        public const int SYNC_TYPE_ALL = 2;
        public const int SYNC_TYPE_TESTLOGIN = 3; // testing login
        public const int SYNC_TYPE_SINGLE = 4;
        public const int SYNC_TYPE_SCHEDULED = 5;


        // progress intents constants
        public const string SYNC_DONE = "com.ralvenix.dms.SynchronizeDataService.SYNC_DONE";
        public const string SYNC_STATUS = "com.ralvenix.dms.SynchronizeDataService.SYNC_STATUS";
        public const string PROGRESS_VALUE = "value";
        public const string PROGRESS_STATUS = "status";
        public const string PROGRESS_TEXT1 = "text1";
        public const string PROGRESS_TEXT2 = "text2";
        public const string PROGRESS_VALUETEXT = "valuetext";
        public const string PROGRESS_INSERTED = "inserted";
        public const string PROGRESS_UPDATED = "updated";
        public const string PROGRESS_DELETED = "deleted";
        /// <summary>
        /// Run status codes passed to SendProgressMessage, which maps them to ProgressStatus and
        /// FailureReason; any other value maps to Unknown.
        /// </summary>
        public const int PROGRESS_STATUS_RUNNING = 1;
        public const int PROGRESS_STATUS_DONE = 2;
        public const int PROGRESS_STATUS_FAILED = 3;
        public const int PROGRESS_STATUS_CANCELLED = 4;
        public const int PROGRESS_STATUS_FAILED_LOGIN = 5;
        /// <summary>
        /// Results of SyncDocs; the cancelled and failed values are also written into
        /// PREFERENCE_LASTSYNC in place of a timestamp.
        /// </summary>
        public const int SYNC_STATUS_FAILED = -1;
        public const int SYNC_STATUS_NEVERSYNCED = 0;
        public const int SYNC_STATUS_SUCCESS = 1;
        public const int SYNC_STATUS_CANCELLED = 2;
        public const string CUSTOMERLOGO_FILENAME = "customerlogo.png";
        private readonly ILogger _logger;
        private readonly DataProvider _dataProvider;
        private readonly IScopedPreferences _preferences;
        private readonly IUrlProvider _urlProvider;
        private readonly IAppSetupAccessor _appSetupAccessor;

        /// <summary>
        /// Assigned at the start of every SyncAsync and read by the string lookups of later steps,
        /// including HandleDeselections, so those steps rely on running inside SyncAsync.
        /// </summary>
        System.Resources res;
        /// <summary>
        /// Static, so every instance shares it; OnCreate clears it, and the steps and loops of a
        /// run check it before doing more work.
        /// </summary>
        private static bool cancelrequested;
        /// <summary>
        /// Ids of every document in the local table when SyncDocs starts, plus ids queued for
        /// insert during the run; an id found here gets an update instead of a second insert.
        /// </summary>
        List<string> alldocs;
        /// <summary>
        /// Ids queued for insert in this run; SyncLevel skips a later update for them, since the
        /// pending insert already carries the document's values.
        /// </summary>
        List<string> newdocs;

        /// <summary>
        /// Per-run totals, zeroed by SyncAsync and written to preferences only when SyncDocs
        /// succeeds; SyncDocument, SyncLevel and the final delete add to them.
        /// </summary>
        int totalinserted = 0;
        int totalupdated = 0;
        int totaldeleted = 0;
        
        /// <summary>
        /// Counted by SyncOrg and ProcessOrganisation and only used in log lines; nothing in
        /// SyncAsync zeroes them.
        /// </summary>
        int orgupdated = 0;
        int orginserted = 0;
        private readonly HttpClient _httpClient;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Set for the duration of SyncAsync; while it is null SendProgressMessage still logs but
        /// emits nothing.
        /// </summary>
        private IObserver<ProgressInfo> _progressReporter;

        /// <summary>
        /// Every dependency is required and a null one throws ArgumentNullException; loginService
        /// is used only here to wire up the reset of sync times on login changes.
        /// </summary>
        public SynchronizeDataService(ILogger logger, DataProvider dataProvider, IScopedPreferences preferences, IUrlProvider urlProvider, IAppSetupAccessor appSetupAccessor, HttpMessageHandler httpMessageHandler, Contracts.Login.ILoginService loginService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _appSetupAccessor = appSetupAccessor ?? throw new ArgumentNullException(nameof(appSetupAccessor));
            if (httpMessageHandler == null) throw new ArgumentNullException(nameof(httpMessageHandler));
            if (loginService == null) throw new ArgumentNullException(nameof(loginService));

            // The client is built on the injected handler so tests or platform code control the
            // transport, and it is registered with _disposables so Dispose releases it.
            _httpClient = new HttpClient(httpMessageHandler).DisposeWith(_disposables);

            // Keeps only None and Verified, drops consecutive repeats, and publishes one shared
            // upstream subscription so both uses below see the same sequence.
            var loginStatuses = loginService.ConnectLoginStatus().Where(ls => ls == LoginStatus.None || ls == LoginStatus.Verified).DistinctUntilChanged().Publish();

            // Zipping the sequence with itself shifted by one pairs each status with its
            // successor, so the first status alone never triggers anything. For None, Verified,
            // None the pairs are (None, Verified) and (Verified, None), and each one resets the
            // sync times once.
            loginStatuses
                .Zip(loginStatuses.Skip(1), (previous, current) => (previous, current))
                .Where(ls => ls.previous != ls.current)
                .DistinctUntilChanged()
                .DoAsync(_ => ResetSyncTimes())
                .Subscribe()
                .DisposeWith(_disposables);
            // Connect is called after the subscription above so the zip is attached before the
            // first status flows; the connection itself is released by Dispose.
            loginStatuses.Connect().DisposeWith(_disposables);
        }

        /// <summary>
        /// Clears the shared cancel flag so a cancel requested earlier does not stop the next run.
        /// </summary>
        public void OnCreate()
        {
            cancelrequested = false;
            _logger.Debug("Create");
        }

        /// <summary>
        /// Runs one complete sync and reports through progressReporter. Exceptions that escape a
        /// step are caught here and reported as failed rather than rethrown, and the reporter is
        /// released in finally whatever the outcome.
        /// </summary>
        public async Task SyncAsync(IObserver<ProgressInfo> progressReporter)
        {
            _progressReporter = progressReporter;

            _logger.Debug("message received");
            try {
                res = System.Resources.GetInstance();
                // The type is fixed to SYNC_TYPE_ALL here, so the network checks below are skipped
                // and app files, org, collections, templates and documents all run.
                var type = SYNC_TYPE_ALL;

                if (type == SYNC_TYPE_SCHEDULED) { 
                    // check network state for scheduled sync
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet) {
                        _logger.Debug("scheduled sync not performed because of no network");
                        return;
                    } 
                    if (_preferences.GetBool(res.getString("key_settings_autosync_wifi_only"), true) 
                        && !Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi)) {
                        
                        _logger.Debug("scheduled sync not performed because of no wifi");
                        return;
                    }
                }
                // The start time, not the end time, becomes the last sync time, so server changes
                // made while the run is in progress are fetched again by the next run.
                var syncstarttime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _preferences.Set(PREFERENCE_SYNCACTIVE, true);
                _logger.Debug("syncactive set to: " + _preferences.GetBool(PREFERENCE_SYNCACTIVE, false).ToString());
                 // Totals start at zero for each run so the stored counts describe only this run.
                 totalinserted = 0;
                 totalupdated = 0;
                 totaldeleted = 0;

                // The first progress message reports 0 percent before any network call, so an
                // observer sees the run start even if the first step fails.
                SendProgressMessage(PROGRESS_STATUS_RUNNING, 0, res.getString("sync_status_updating_organization"), "", "");
                
                
                // Each block is skipped once a cancel has been requested; the document block below
                // has its own checks inside SyncDocs.
                if(!cancelrequested){ 
                    if(type == SYNC_TYPE_APPSETUP || type==SYNC_TYPE_ALL || type==SYNC_TYPE_SCHEDULED){ 
                        // get appsetup documents at type SYNC_TYPE_APPSETUP and SYNC_TYPE_ALL
                        await SyncAppFiles().ConfigureAwait(false);
                    }
                }
                if(!cancelrequested){ 
                    if(type== SYNC_TYPE_ORG || type==SYNC_TYPE_ALL || type==SYNC_TYPE_SCHEDULED){ 
                        _logger.Debug("sync org");
                        var selectAllLevels = false;
                        if (type== SYNC_TYPE_ORG) { 
                            // Only an ORG run asks whether all levels should be marked for sync;
                            // for ALL and SCHEDULED new levels are inserted without valsync.
                            selectAllLevels = await _appSetupAccessor.SelectAllLevelsForSync;
                        }
                        // SyncOrg and SyncCollections report failure as false, which is not
                        // inspected here, so a failing org or collection step still lets templates
                        // and documents run.
                        await SyncOrg(syncstarttime, selectAllLevels).ConfigureAwait(false); // organisation
                        await SyncCollections(syncstarttime).ConfigureAwait(false); // collections
                    }
                }
                
                if (type==SYNC_TYPE_ALL || type==SYNC_TYPE_SCHEDULED){ 
                    // Progress jumps to 2 before templates; SyncDocs then reports from 3 upwards.
                    SendProgressMessage(PROGRESS_STATUS_RUNNING, 2, res.getString("sync_status_updating_documents"), "", "");
                    _logger.Debug("sync docs");
                    await SyncTemplates(syncstarttime).ConfigureAwait(false); // templates
                    // Only SyncDocs decides the run's outcome; the result of SyncTemplates is not
                    // used.
                    var result = await SyncDocs().ConfigureAwait(false); // documents
                    if (result == SYNC_STATUS_SUCCESS) {
                        // On success the start time, the duration in milliseconds, the three
                        // totals and the current document count are stored.
                        _preferences.Set(PREFERENCE_LASTSYNC, syncstarttime);
                        _preferences.Set(SYNC_STATUS_TIME, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - syncstarttime);
                        _preferences.Set(SYNC_STATUS_INSERTED, totalinserted);
                        _preferences.Set(SYNC_STATUS_UPDATED, totalupdated);
                        _preferences.Set(SYNC_STATUS_DELETED, totaldeleted);
                        // The count query maps column 0 of each row and takes Single, so the count
                        // URI must return exactly one row or an exception ends the run as failed.
                        var doccount = await _dataProvider.Query(new Uri(DataProvider.ContentDocumentCountUri), null, null, null, null, r => r.GetInt32(0), vs => vs.Single(), null).ConfigureAwait(false);
                        _preferences.Set(SYNC_STATUS_DOCCOUNT, doccount);
                        SendProgressMessage(PROGRESS_STATUS_DONE, 100, res.getString("sync_status_update_end"), "", "");

                    } else if (result == SYNC_STATUS_CANCELLED) {
                        _preferences.Set(PREFERENCE_LASTSYNC, SYNC_STATUS_CANCELLED);
                        SendProgressMessage(PROGRESS_STATUS_CANCELLED, 100, res.getString("sync_status_update_cancelled"), "", "");
                    } else {
                        // Any result other than success or cancelled is treated as failure.
                        _preferences.Set(PREFERENCE_LASTSYNC, SYNC_STATUS_FAILED);
                        SendProgressMessage(PROGRESS_STATUS_FAILED, 100, res.getString("sync_status_update_failed"), "", "");
                    }
                }
                
                _logger.Debug("THE END");
            } catch (Exception e)
            {
                // Reached only by exceptions that a step did not catch itself; PREFERENCE_LASTSYNC
                // keeps its previous value in this case.
                this._logger.Warning(e, "Exception in handleMessage");
                _logger.Debug("EXCEPTION!!!");
                SendProgressMessage(PROGRESS_STATUS_FAILED, 100, res.getString("sync_status_update_failed"), "", "");
            }
            finally {
                // Cleared so progress messages sent after this run go nowhere until the next run
                // sets a reporter.
                _progressReporter = null;
            }
        }

        /// <summary>
        /// Public entry used by the login status pipeline; it runs outside any transaction.
        /// </summary>
        public async Task ResetSyncTimes()
        {
            await ResetSynctimes().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Returns SYNC_STATUS_SUCCESS, CANCELLED or FAILED, and any exception becomes FAILED. The
        /// order is fixed: deselections first so relations of removed levels are gone, then the
        /// selected sets are read and each is synced, and only at the end are documents without any
        /// relation deleted.
        /// </summary>
        async Task<int> SyncDocs(SqliteTransaction transaction = null)
        {
            try 
            {
                _logger.Debug("start docs");

                // Holds the result of the last SyncLevel call; the next loop step returns FAILED
                // when it is false.
                var syncstatus = true;
				
			
                if(cancelrequested) return SYNC_STATUS_CANCELLED;
                // Both lists are replaced on every call, so state from an earlier run never leaks
                // in.
                alldocs = new List<string>();
                newdocs = new List<string>();

                // alldocs starts as every document id in the local table; SyncLevel and
                // SyncDocument add the ids they insert.
                var allDocsInDb = await _dataProvider
                    .Query(new Uri(DataProvider.ContentDocumentUri), new[] { "_id" }, null, null, null, r => r.GetString(0), vs => vs.ToList(), transaction)
                    .ConfigureAwait(false);
                alldocs = allDocsInDb;


                // Must run before HandleDeselections(5): it copies org level collectionspubsync
                // onto collections, which is where a collection pubsync of 2 comes from.
                await UpdateCollectionPubSyncFromOrgLevelAsync(transaction).ConfigureAwait(false);
                await HandleDeselections(1, transaction).ConfigureAwait(false);
                // Relation types used throughout: 1 valid-for level, 2 published-by level, 3
                // synced collection, 5 published-by collection, 6 favourite collection; 4 and 7
                // are single-document relations handled further down.
                await HandleDeselections(2, transaction).ConfigureAwait(false); 
                await HandleDeselections(3, transaction).ConfigureAwait(false);
                await HandleDeselections(5, transaction).ConfigureAwait(false);
                await HandleDeselections(6, transaction).ConfigureAwait(false);
                // Runs after the collections were cleared, turning org levels marked 2 into 0 so
                // the same deselection is not applied again next run.
                await UpdateOrgLevelCollectionPubSyncThatWasRemovedAsync(transaction).ConfigureAwait(false);
                
                _logger.Debug("handle selected valid for levels");
                // vallevelstosync maps level id to name for progress text and for
                // ProcessDocumentValidForLevels; localadditionlevelstosync collects every id whose
                // local additions must be fetched.
                var vallevelstosync = new Dictionary<string, string>();
                var localadditionlevelstosync = new Dictionary<string, string>();
                // For each level with valsync=1 this adds the level itself, every level whose
                // levelextraid lists it, and for local additions each such id with its 4- and
                // 6-character prefixes. For level 12345678 the local addition keys are 12345678,
                // 123456 and 1234; for 12345 they are 12345 and 1234.
                await _dataProvider
                                .Query(new Uri(DataProvider.ContentOrglevelUri), new[] { "_id", "name" }, "valsync=1", null, null, async levelsReader => 
                                    {
                                        while (await levelsReader.ReadAsync().ConfigureAwait(false))
                                        {
                                            var level = levelsReader.GetString(levelsReader.GetOrdinal("_id"));
                                            var leveldes = levelsReader.GetString(levelsReader.GetOrdinal("name"));
                                            // Indexer assignment instead of Add, because the same
                                            // id can arrive both directly and as an extra level of
                                            // another, and a repeat must not throw.
                                            vallevelstosync[level] = leveldes;
                                            localadditionlevelstosync[level] = level;
                                            if (level.Length > 4)
                                            {
                                                if (level.Length > 6) localadditionlevelstosync[level.Substring(0, 6)] = level.Substring(0, 6);
                                                localadditionlevelstosync[level.Substring(0, 4)] = level.Substring(0, 4);
                                            }
                                            
                                            await _dataProvider
                                                .Query(new Uri(DataProvider.ContentOrglevelUri), new[] { "_id", "name" }, "levelextraid || ';' LIKE ?", new object[] { "%" + level + ";%" }, null, async extraLevelsReaders =>
                                                            {
                                                                while (await extraLevelsReaders.ReadAsync().ConfigureAwait(false)) {
                                                                    var extravallevel = extraLevelsReaders.GetString(extraLevelsReaders.GetOrdinal("_id"));
                                                                    _logger.Debug(level + ", found extra level: " + extravallevel);
                                                                    var extravallevelname = extraLevelsReaders.GetString(extraLevelsReaders.GetOrdinal("name"));
                                                                    vallevelstosync[extravallevel] = extravallevelname;
                                                                    localadditionlevelstosync[extravallevel] = extravallevel;
                                                                    if (extravallevel.Length > 4)
                                                                    {
                                                                        if (extravallevel.Length > 6) localadditionlevelstosync[extravallevel.Substring(0, 6)] = extravallevel.Substring(0, 6);
                                                                        localadditionlevelstosync[extravallevel.Substring(0, 4)] = extravallevel.Substring(0, 4);
                                                                    }
                                                                }
                            
                                                            }
                                                       , transaction).ConfigureAwait(false);
                                            
                                        }
                                    }
                                       , transaction).ConfigureAwait(false);
                
                _logger.Debug("handle selected published by levels");
                // Published-by levels are synced without a level map, so no valid-for relations
                // are reconciled for them.
                var publevelstosync = new Dictionary<string, string>();
                await _dataProvider
                    .Query(new Uri(DataProvider.ContentOrglevelUri), new[] { "_id", "name" }, "pubsync=1", null, null, 
                        async levelsReader =>  {
                            while (await levelsReader.ReadAsync().ConfigureAwait(false))
                            {
                                var level = levelsReader.GetString(levelsReader.GetOrdinal("_id"));
                                var leveldes = levelsReader.GetString(levelsReader.GetOrdinal("name"));
                                // Add, unlike the indexer above, throws on a repeated id, and the
                                // exception ends SyncDocs as failed.
                                publevelstosync.Add(level, leveldes);
                            }
                        }, transaction).ConfigureAwait(false);

                // Collections with sync=1 are synced through the collection endpoint as relation
                // type 3.
                var collectionstosync = new Dictionary<string, string>();
                await _dataProvider
                    .Query(new Uri(DataProvider.ContentCollectionUri), new[] { "_id", "title" }, "sync=1", null, null, async levelsReader =>
                        {
                            while (await levelsReader.ReadAsync().ConfigureAwait(false))
                            {
                                var collectionid = levelsReader.GetString(levelsReader.GetOrdinal("_id"));

                                var leveldes = levelsReader.GetString(levelsReader.GetOrdinal("title"));
                                collectionstosync.Add(collectionid, leveldes);
                            }
                        }, transaction).ConfigureAwait(false);

                // Collections with pubsync=1, usually set by
                // UpdateCollectionPubSyncFromOrgLevelAsync, become relation type 5.
                var collectionsPublishedByToSync = new Dictionary<string, string>();
                await _dataProvider
                    .Query(new Uri(DataProvider.ContentCollectionUri), new[] { "_id", "title" }, "pubsync=1", null, null, async levelsReader =>
                        {
                            while (await levelsReader.ReadAsync().ConfigureAwait(false))
                            {
                                var collectionid = levelsReader.GetString(levelsReader.GetOrdinal("_id"));
                                var leveldes = levelsReader.GetString(levelsReader.GetOrdinal("title"));
                                collectionsPublishedByToSync.Add(collectionid, leveldes);
                            }
                        }, transaction).ConfigureAwait(false);

                // Collections with favoritesync=1 become relation type 6.
                var favoriteCollectionsToSync = new Dictionary<string, string>();
                await _dataProvider
                    .Query(new Uri(DataProvider.ContentCollectionUri), new[] { "_id", "title" }, "favoritesync=1", null, null, async reader =>
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false))
                            {
                                var collectionId= reader.GetString(reader.GetOrdinal("_id"));
                                var leveldes = reader.GetString(reader.GetOrdinal("title"));
                                favoriteCollectionsToSync.Add(collectionId, leveldes);
                            }
                        }, transaction).ConfigureAwait(false);

                // Single-document relations of types 4 and 7, each paired with the locally stored
                // version of the document when it exists.
                var favoriteDocumentsToSync = await GetDocumentRequestSourcesFromRelationType(4, transaction);

                var taskDocumentsToSync = await GetDocumentRequestSourcesFromRelationType(7, transaction);

                // Progress runs from 3 to 99: 3 at the start, 96 spread over the units below, 99
                // for deletion. With 4 valid levels, local additions and 2 published levels,
                // totallevels is 7, factor is about 13.71, and the third unit reports 3 + (int)(2
                // * 13.71) = 30.
                var basepercent = 3;

                var totallevels = vallevelstosync.Count + publevelstosync.Count + collectionstosync.Count + collectionsPublishedByToSync.Count + 
                                  favoriteCollectionsToSync.Count + favoriteDocumentsToSync.Count + taskDocumentsToSync.Count;
                // All local additions together count as one progress unit, however many ids and
                // prefixes they contain.
                if (localadditionlevelstosync.Count > 0) totallevels++;
                var levelssynced = 0;

                // Float division, so zero units gives infinity instead of throwing; in that case
                // no loop runs, so the value is never used.
                var factor = (float)96 / totallevels;
                _logger.Debug("factor: " + factor.ToString());

                // valid levels
                foreach (var level in vallevelstosync)
                {
                    // A requested cancel and a failed previous level both stop here, before the
                    // next level starts, leaving later levels unsynced for this run.
                    if (cancelrequested) return SYNC_STATUS_CANCELLED;
                    if (!syncstatus) return SYNC_STATUS_FAILED;
                    SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, vallevelstosync[level.Key], "");
                    // Only valid-for levels pass the map, which ProcessDocumentValidForLevels uses
                    // to decide which of a document's levels get a relation.
                    syncstatus = await SyncLevel(vallevelstosync, level.Key, 1, transaction).ConfigureAwait(false);
                    levelssynced++;
                }

                // local additions
                if (localadditionlevelstosync.Count > 0)
                {
                    // One progress message covers the whole local additions block, labelled with
                    // the localadditions text instead of a level name.
                    SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, res.getString("activity_syncronize_localadditions"), "");
                    foreach (var level in localadditionlevelstosync)
                    {
                        if (cancelrequested) return SYNC_STATUS_CANCELLED;
                        // Results of SyncLocalAddition are not checked; a failed id is logged
                        // inside it and the loop goes on.
                        await SyncLocalAddition(level.Key, transaction).ConfigureAwait(false);
                        _logger.Debug("local addition synced: {level}", level.Key);
                    };
                    levelssynced++;
                }

                // publish levels
                foreach (var level in publevelstosync)
                {
                    if (cancelrequested) return SYNC_STATUS_CANCELLED;
                    if (!syncstatus) return SYNC_STATUS_FAILED;
                    SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, publevelstosync[level.Key], "");
                    // Published-by levels use type 2, which relates each document to its publish
                    // level from the response rather than to the queried level.
                    syncstatus = await SyncLevel(null, level.Key, 2, transaction).ConfigureAwait(false);
                    levelssynced++;
                }

                 // sync level collections
                 foreach (var level in collectionstosync)
                 {
                     if (cancelrequested) return SYNC_STATUS_CANCELLED;
                     if (!syncstatus) return SYNC_STATUS_FAILED;
                     SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, collectionstosync[level.Key], "");
                     // Type 3 relates every returned document to this collection id.
                     syncstatus = await SyncLevel(null, level.Key, 3, transaction).ConfigureAwait(false);
                     levelssynced++;
                 }
                 // sync collection publish level collections
                 foreach (var level in collectionsPublishedByToSync)
                 {
                     if (cancelrequested) return SYNC_STATUS_CANCELLED;
                     if (!syncstatus) return SYNC_STATUS_FAILED;
                     SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, collectionsPublishedByToSync[level.Key], "");
                     // Type 5 uses the same collection endpoint as type 3 but keeps its own
                     // relation type and pubsynctime column.
                     syncstatus = await SyncLevel(null, level.Key, 5, transaction).ConfigureAwait(false);
                     levelssynced++;
                 }
                 
                 // sync favorite documents level collections
                 foreach (var collections in favoriteCollectionsToSync)
                 {
                     if (cancelrequested) return SYNC_STATUS_CANCELLED;
                     if (!syncstatus) return SYNC_STATUS_FAILED;
                     // The collection title is taken straight from the entry's Value, which is the
                     // same as the indexer lookup used in the other loops.
                     SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int)(levelssynced * factor), res.getString("activity_syncronize_synclevel") + " " + (levelssynced + 1) + " " + res.getString("activity_syncronize_of") + " " + totallevels, collections.Value, "");
                     syncstatus = await SyncLevel(null, collections.Key, 6, transaction).ConfigureAwait(false);
                     levelssynced++;
                 }

                 // Single documents are fetched after all level sets; their progress uses each
                 // list's own counter, so the percent restarts from basepercent + factor for each
                 // list.
                 await SyncSingleDocuments(transaction, favoriteDocumentsToSync, basepercent, factor, totallevels);

                 // Task relations are handled exactly like favourite documents, only with relation
                 // type 7.
                 await SyncSingleDocuments(transaction, taskDocumentsToSync, basepercent, factor, totallevels);


                // delete docs
                SendProgressMessage(PROGRESS_STATUS_RUNNING, 99, res.getString("sync_status_deleting_documents"), "", "");
                
                _logger.Debug("delete docs");
                var deleted = 0;
                // Counts the rows the no-levels URI returns so the number can be added to
                // totaldeleted before the same URI is deleted.
                await _dataProvider.Query(new Uri(DataProvider.ContentDocumentsWithNoLevelsUri), null, null, null, null, async reader => { while (await reader.ReadAsync().ConfigureAwait(false)) deleted++; }, transaction).ConfigureAwait(false);
                
                _logger.Debug("total docs for delete: " + deleted.ToString ());
                // The delete is skipped when nothing is left unrelated, so the totals do not
                // change.
                if (deleted > 0)
                {
                    totaldeleted += deleted;
                    await _dataProvider.Delete(new Uri(DataProvider.ContentDocumentsWithNoLevelsUri), null, null, transaction).ConfigureAwait(false);
                }
                
                _logger.Debug("done docs");
                return SYNC_STATUS_SUCCESS;

            } catch (Exception ex) {
                this._logger.Warning(ex, "Exception in SyncDocs");
                return SYNC_STATUS_FAILED;
            }
        }
        
        /// <summary>
        /// For each collection with a publish level, sets pubsync to the lowest collectionspubsync
        /// of 1 or 2 among its one or two org levels, or to NULL when neither has 1 or 2. With
        /// publevel1 at 2 and publevel2 at 1 the collection gets 1 and stays selected; with only 2
        /// it gets 2 and HandleDeselections(5) clears it.
        /// </summary>
        async Task UpdateCollectionPubSyncFromOrgLevelAsync(SqliteTransaction transaction)
        {
            await _dataProvider.Database.ExecSql(@"
                  UPDATE collection AS c SET pubsync = (SELECT MIN(collectionspubsync)
                                    FROM orglevel AS o
                                    WHERE (c.publevel1 != '' AND c.publevel1 = o._id
                                           OR c.publevel2 != '' AND c.publevel2 = o._id) " +
                                        "  AND (o.collectionspubsync = 1 " +
                                            "  OR o.collectionspubsync = 2) ) " +
                                        "  WHERE c.publevel1 != '' OR c.publevel2 != '';", transaction).ConfigureAwait(false); 
        } 
        /// <summary>
        /// Finishes a published-by collection deselection: 2 becomes 0 once HandleDeselections(5)
        /// has processed the collections marked from it.
        /// </summary>
        async Task UpdateOrgLevelCollectionPubSyncThatWasRemovedAsync(SqliteTransaction transaction)
        {
            await _dataProvider.Database.ExecSql(@"
                   UPDATE orglevel " +
                                       "SET collectionspubsync = 0 " +
                                       " WHERE collectionspubsync = 2;", transaction).ConfigureAwait(false); 
        }

        /// <summary>
        /// Fetches each document in turn, collects the non-null operations and applies them in one
        /// batch at the end, so nothing is written for this list until every document has been
        /// fetched. Progress percent is basepercent + documentsSynced * factor, counted from the
        /// start of this list.
        /// </summary>
        async Task SyncSingleDocuments(SqliteTransaction transaction, IReadOnlyList<DocumentRequestSource> documentsToSync, int basepercent, float factor,
            int totallevels)
        {
            var operations = new List<DataProviderOperation>();

            int documentsSynced = 0;
            foreach (var documentRequestSource in documentsToSync)
            {
                // Counted before sending, so the first document reports position 1 and basepercent
                // plus one factor step.
                documentsSynced++;
                SendProgressMessage(PROGRESS_STATUS_RUNNING, basepercent + (int) (documentsSynced * factor),
                    $"{res.getString("activity_syncronize_syncdocument")} {documentsSynced} {res.getString("activity_syncronize_of")} {totallevels}",
                    documentRequestSource.DocumentId, "");

                var dataProviderOperation = await SyncDocument(documentRequestSource);
                // Null means the document needs no change or its fetch failed; either way it is
                // left out of the batch.
                if (dataProviderOperation != null)
                {
                    operations.Add(dataProviderOperation);
                }
            }

            // Runs even for an empty list, giving an empty batch.
            await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// A value of 2 in a sync flag marks a deselected row. For each such row this removes its
        /// relations of the matching type and related data, then sets the flag and its time column
        /// to 0 for all marked rows. An unknown synctype returns without any work.
        /// </summary>
        async Task HandleDeselections(int synctype, SqliteTransaction transaction = null)
        {
            _logger.Debug("handle deselected levels: " + synctype.ToString());
            // Counts processed rows so the flag reset below runs only when at least one row was
            // marked.
            int removedlevelscount = 0;

            string selection;
            string uri;
            string[] projection;
            // Types 1 and 2 read org levels, 3, 5 and 6 read collections; the type number is also
            // the relation type deleted below.
            if (synctype == 2) {
                selection = "pubsync=2";
                projection = new string[]{"_id"};
                uri = DataProvider.ContentOrglevelUri;
            }
            else if (synctype == 1) {
                selection = "valsync=2";
                projection = new string[]{"_id"};
                uri = DataProvider.ContentOrglevelUri;
            }
            else if (synctype == 3) {
                selection = "sync=2";
                projection = new string[]{"_id"};
                uri = DataProvider.ContentCollectionUri;
            }
            else if (synctype == 5) {
                selection = "pubsync=2";
                projection = new string[]{"_id"};
                uri = DataProvider.ContentCollectionUri;
            }
            else if (synctype == 6) {
                selection = "favoritesync=2";
                projection = new string[]{"_id"};
                uri = DataProvider.ContentCollectionUri;
            }
            else {
                // no valid sync type detected
                return;
            }

            // vs => vs hands the mapped ids straight through to the loop below.
            var levels = await _dataProvider
                .Query(new Uri(uri), projection, selection, null, null, r => r.GetString(0), vs => vs, transaction).ConfigureAwait(false);

            foreach (var level in levels)
            {
                removedlevelscount++;
                _logger.Debug("deselected level: " + level);
                
                _logger.Debug("deselected relations");
                // Only relations of this type are removed; documents that lose their last relation
                // are deleted later by SyncDocs.
                await _dataProvider.Delete(new Uri(DataProvider.ContentDocumentRelationUri), "relid=? AND reltype="  + synctype, new[] { level }, transaction).ConfigureAwait(false);

                // remove localAdditions for the level and its ascendants 
                if (synctype == 1) {
                    _logger.Debug("removing localadditions for: " + level);
                    await _dataProvider.Delete(new Uri(DataProvider.ContentLocalAdditionUri), "validfor=?", new[] { level }, transaction).ConfigureAwait(false);
                    if (level.Length > 4)
                    {
                        if (level.Length > 6)
                        {
                            _logger.Debug("removing localadditions for: {level}", level.Substring(0, 6));
                            await _dataProvider.Delete(new Uri(DataProvider.ContentLocalAdditionUri), "validfor=?", new[]
                                { level.Substring(0, 6) }, transaction).ConfigureAwait(false);
                        }

                        _logger.Debug("removing localadditions for: {level}", level.Substring(0, 4));
                        await _dataProvider.Delete(new Uri(DataProvider.ContentLocalAdditionUri), "validfor=?", new[]
                            { level.Substring(0, 4) }, transaction).ConfigureAwait(false);
                    }
                }

                if (synctype == 1) {
                    // remove the corresponding validfor values that are saved as default
                    if (level.Equals(_preferences.GetString(res.getString("key_settings_filter_validfor_company") + "_default", "")))
                    {
                        _preferences.Set(res.getString("key_settings_filter_validfor_company") + "_default", "");
                        _preferences.Set(res.getString("key_settings_filter_validfor_department") + "_default", "");
                        _preferences.Set(res.getString("key_settings_filter_validfor_unit") + "_default", "");
                    }
                    if (level.Equals(_preferences.GetString(res.getString("key_settings_filter_validfor_department") + "_default", "")))
                    {
                        _preferences.Set(res.getString("key_settings_filter_validfor_department") + "_default", "");
                        _preferences.Set(res.getString("key_settings_filter_validfor_unit") + "_default", "");
                    }
                    if (level.Equals(_preferences.GetString(res.getString("key_settings_filter_validfor_unit") + "_default", "")))
                    {
                        _preferences.Set(res.getString("key_settings_filter_validfor_unit") + "_default", "");
                    }
                }
                // Published-by defaults have two tiers: a matching company clears company and
                // department, a matching department clears only itself.
                if (synctype == 2) {
                    // remove the corresponding publishedby values that are saved as default
                    if (level.Equals(_preferences.GetString(res.getString("key_settings_filter_publishedby_company") + "_default", "")))
                    {
                        _preferences.Set(res.getString("key_settings_filter_publishedby_company") + "_default", "");
                        _preferences.Set(res.getString("key_settings_filter_publishedby_department") + "_default", "");
                    }  
                    if (level.Equals(_preferences.GetString(res.getString("key_settings_filter_publishedby_department") + "_default", "")))
                    {
                        _preferences.Set(res.getString("key_settings_filter_publishedby_department") + "_default", "");
                    }
                }                
            }

            // Clearing the time together with the flag means a later reselection fetches from date
            // 0. For type 3 the time column is the one named by SYNC_STATUS_TIME.
            if (removedlevelscount > 0) {
                var values = new ContentValues();
                if (synctype == 2) {
                    values.Put("pubsync", 0);
                    values.Put("pubsynctime", 0);
                }
                else if (synctype == 1) {
                    values.Put("valsync", 0);
                    values.Put("valsynctime", 0);
                }
                else if (synctype == 3) {
                    values.Put("sync", 0);
                    values.Put(SYNC_STATUS_TIME, 0);
                }
                else if (synctype == 5) {
                    values.Put("pubsync", 0);
                    values.Put("pubsynctime", 0);
                } else if (synctype == 6) {
                    values.Put("favoritesync", 0);
                    values.Put("favoritesynctime", 0);
                } else {
                    // no valid sync type detected
                    return;
                }
                // Uses the same selection as the query, so only rows still marked 2 are updated.
                await _dataProvider.Update(new Uri(uri), values, selection, null, transaction).ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// Builds an insert of one docid, relid and reltype row; nothing is written until the
        /// caller applies its batch.
        /// </summary>
        DataProviderOperation CreateRelation(string id, string relationid, int type)
        {
            var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentDocumentRelationUri));
            var relationValues = new ContentValues();
            relationValues.Put("docid", id);
            relationValues.Put("relid", relationid);
            relationValues.Put("reltype", type);
            upsertBuilder.WithValues(relationValues);
            var relationOperation = upsertBuilder.Build();
            
            return relationOperation;
        }
        
        /// <summary>
        /// Builds a delete limited to one type, document and related id; the type is put into the
        /// SQL text, while the ids are bound as parameters.
        /// </summary>
        DataProviderOperation DeleteRelation(string id, string relationid, int type)
        {
            var deleteBuilder = DataProviderOperation.NewDelete(new Uri(DataProvider.ContentDocumentRelationUri));
            deleteBuilder.WithSelection("reltype=" + type + " AND docid=? AND relid=?", new[] { id, relationid });
            var relationOperation = deleteBuilder.Build();
            return relationOperation;
        }

        /// <summary>
        /// Zeroes valsynctime and pubsynctime on org levels and synctime on collections, so
        /// SyncLevel sends date=0 for them on the next run. Collection pubsynctime,
        /// favoritesynctime and the times kept in preferences are left as they are. The &gt;0
        /// conditions limit the updates to rows that need it and give the logged counts.
        /// </summary>
        async Task ResetSynctimes(SqliteTransaction transaction = null)
        {
            var values = new ContentValues();
            values.Put("valsynctime", 0);
            var resetcount = await _dataProvider.Update(new Uri(DataProvider.ContentOrglevelUri), values, "valsynctime>0", null, transaction).ConfigureAwait(false);
            _logger.Debug("valsynctime reset={resetcount}", resetcount);
            values = new ContentValues();
            values.Put("pubsynctime", 0);
            resetcount = await _dataProvider.Update(new Uri(DataProvider.ContentOrglevelUri), values, "pubsynctime>0", null, transaction).ConfigureAwait(false);
            _logger.Debug("pubsynctime reset=" + resetcount);
            
            values = new ContentValues();
            values.Put(SYNC_STATUS_TIME, 0);
            resetcount= await _dataProvider.Update(new Uri(DataProvider.ContentCollectionUri), values, "synctime>0", null, transaction).ConfigureAwait(false);
            _logger.Debug("collection synctime reset=" + resetcount);
        }
     
        /// <summary>
        /// Syncs the documents of one level or collection for one relation type. It fetches changes
        /// since the row's stored time, queues relation, insert and update operations, drops
        /// relations of this type for local documents the server no longer lists, and stores the
        /// start time on the row. Returns true on success or cancel, and false on an unknown type
        /// or any exception.
        /// </summary>
        async Task<bool> SyncLevel(Dictionary<string,string> levelstosync, string level, int synctype, SqliteTransaction transaction = null)
        {            
            try
            {
                // Taken before the fetch and stored at the end, so documents changed during the
                // call are included next time.
                var syncstarttime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _logger.Debug("start level: " + level);
               
                // Local documents related to this id by this type; each id the server returns is
                // removed from the list, so what remains has lost the relation.
                var docsinlevel = await _dataProvider.Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "docid" }, "reltype=" + synctype + " AND relid=?", new[] { level }, null, r => r.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);
		        // This is the same list object, not a copy.
		        var alldocsinlevel = docsinlevel;

                string uri, syncfield;
                Uri uri_syncservice;
                // Types 1 and 2 ask for documents by level, under different parameter names; 3, 5
                // and 6 use the collection endpoint with identical calls but keep separate time
                // columns.
                if (synctype == 2) {
                    uri_syncservice=await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentsByLevel", ("publevelid", level)).ConfigureAwait(false);
                    uri = DataProvider.ContentOrglevelIdUri + "/" + level;
                    syncfield = "pubsynctime";
                }
                else if (synctype == 1) {
                    uri_syncservice=await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentsByLevel", ("id", level)).ConfigureAwait(false);
                    uri = DataProvider.ContentOrglevelIdUri + "/" + level;
                    syncfield = "valsynctime";
                }

                else if (synctype == 3) {
                     uri_syncservice = await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentsForCollection", ("id", level)).ConfigureAwait(false);
                    
                    uri = DataProvider.ContentCollectionIdUri + "/" + level;
                    
                    syncfield = SYNC_STATUS_TIME;
                }
                else if (synctype == 5) {
                    uri_syncservice = await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentsForCollection", ("id", level)).ConfigureAwait(false);
                    uri = DataProvider.ContentCollectionIdUri + "/" + level;
                    syncfield = "pubsynctime";
                }
                else if (synctype == 6) {
                    uri_syncservice = await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentsForCollection", ("id", level)).ConfigureAwait(false);
                    
                    uri = DataProvider.ContentCollectionIdUri + "/" + level;
                    syncfield = "favoritesynctime";
                }

                else return false;

                // Reads the stored time as a string; a missing row or an empty value becomes 0.
                var syncdate = await _dataProvider.Query(new Uri(uri), new[]{syncfield}, null, null, null, r => r.GetString(0), vs => vs.FirstOrDefault(), transaction).ConfigureAwait(false);
                if(syncdate == null || syncdate.Equals("")) syncdate = "0";
                // The date is appended to the endpoint URI from the provider, so the server
                // returns documents relative to the stored time.
                uri_syncservice=uri_syncservice.AddQuery("date=" + syncdate);
                var docsroot = await GetFromUrl<DocumentsRoot>(uri_syncservice).ConfigureAwait(false);

                _logger.Debug("create upsert operations");
                var operations = new List<DataProviderOperation>();
                // The ?. chain makes the comparison false when the response or its docs are null,
                // so an empty response runs no iteration.
                for (var i = 0; i < docsroot?.docs?.Length; i++)
                {
                    // On cancel this returns true at once, without applying the queued operations
                    // or updating the sync time.
                    if(cancelrequested) return true;
                    var doc = docsroot.docs[i];
                    // Unmodified documents only keep their relation, through the Remove at the
                    // bottom of the loop.
                    if (doc.modified)
                    {
                        if (synctype == 2) {
                            String publevel;
                            // A document with no publish level is related to 0000; otherwise
                            // publevel2id takes precedence over publevel1id. For publevel1id A and
                            // publevel2id B the relation goes to B.
                            if (doc.publevel1id.Equals("") && doc.publevel2id.Equals("")) publevel = "0000";
                            else if (!doc.publevel2id.Equals("")) publevel = doc.publevel2id;
                            else publevel = doc.publevel1id;
                            await _dataProvider
                                .Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "relid" }, "reltype=" + 2 + " AND docid=? AND relid=?", new[] { doc.id, publevel }, null, async r =>
                                    {
                                        // A relation is queued only when the database has no
                                        // matching row; rows already queued but not yet applied
                                        // are not seen by this check.
                                        if (!await r.ReadAsync().ConfigureAwait(false))
                                        {
                                            operations.Add(CreateRelation(doc.id, publevel, 2));
                                            _logger.Debug("Not creating publisher relation, it is already there");
                                        }
                                    },
                                    transaction).ConfigureAwait(false);

                        } else if (synctype == 3){
                            await _dataProvider
                                .Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "relid" }, "reltype=" + 3 + " AND docid=? AND relid=?", new[] { doc.id, level }, null, async r =>
                                    {
                                        if (!await r.ReadAsync().ConfigureAwait(false))
                                        {
                                            operations.Add(CreateRelation(doc.id, level, 3));
                                            _logger.Debug("Not creating collection relation, it is already there");
                                        }
                                    },
                                    transaction).ConfigureAwait(false);
                        } else if (synctype == 5){
                            await _dataProvider
                                .Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "relid" }, "reltype=" + 5
                                                                                                            + " AND docid=? AND relid=?", new[] { doc.id, level }, null,
                                    async r =>
                                    {
                                        if (!await r.ReadAsync().ConfigureAwait(false))
                                        {
                                            operations.Add(CreateRelation(doc.id, level, 5));
                                            _logger.Debug("Not creating collection relation, it is already there");
                                        }
                                    },
                                    transaction).ConfigureAwait(false);
                        } else if (synctype == 6){
                            await _dataProvider
                                .Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "relid" }, "reltype=" + 6 + " AND docid=? AND relid=?", new[] { doc.id, level }, null, async r =>
                                    {
                                        if (!await r.ReadAsync().ConfigureAwait(false))
                                        {
                                            operations.Add(CreateRelation(doc.id, level, 6));
                                            _logger.Debug("Not creating collection relation, it is already there");
                                        }
                                    },
                                    transaction).ConfigureAwait(false);
                        }

                        var values = doc.GetContentValues(_logger);
                        // Unknown ids are inserted and recorded in alldocs and newdocs; known ids
                        // are updated unless this run already inserted them, so a document listed
                        // by several levels is written once with the values from its first
                        // listing.
                        if (alldocs.IndexOf(doc.id) == -1)
                        {
                            var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentDocumentUri));
                            upsertBuilder.WithValues(values);
                            operations.Add(upsertBuilder.Build());
                            alldocs.Add(docsroot.docs[i].id);
                            newdocs.Add(docsroot.docs[i].id);
                            totalinserted++;
                        }
                        else if (newdocs.IndexOf(doc.id) == -1)
                        {
                            var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentDocumentUri));
                            updateBuilder.WithSelection("_id=?", new[] { doc.id });
                            // _id is removed so the update sets only the other columns; the id
                            // goes into the selection instead.
                            values.Remove("_id");
                            updateBuilder.WithValues(values);
                            operations.Add(updateBuilder.Build());
                            totalupdated++;
                        }
                        
                        _logger.Debug("before levels: {operations}", operations.Count);
                        // For valid-for levels the relations follow the document's own level list
                        // rather than the queried level.
                        if (synctype == 1) {
                            await ProcessDocumentValidForLevels(operations, levelstosync, doc.id, doc.GetLevels(), transaction).ConfigureAwait(false);
                        }

                        _logger.Debug("after levels: {operations}", operations.Count);
                        // Flushes once more than 1000 operations are queued, to bound the list;
                        // the relation checks above read the database, so they see rows from
                        // flushed batches.
                        if(operations.Count > 1000) {
                            _logger.Debug("upsert new into db: {operations}", operations.Count);
                                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);
                            operations.Clear();
                        }
                    }
                    // Runs for modified and unmodified documents alike, so any document the server
                    // lists keeps its relation.
                    alldocsinlevel.Remove(doc.id);
                }
                _logger.Debug("upsert final new into db: {operations}", operations.Count);
                // Applies what is left after the last flush, even if nothing is queued.
                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);
                _logger.Debug("remove level from remaining docs: {alldocsinlevel}", alldocsinlevel.Count);
                if (alldocsinlevel.Count > 0) {
                    // Relations are deleted one document at a time, each with the type in the
                    // condition.
                    foreach (var doc in alldocsinlevel)
                        await _dataProvider.Delete(new Uri(DataProvider.ContentDocumentRelationUri), "docid=? AND relid=? AND reltype=" + synctype, new[] { doc, level }, transaction).ConfigureAwait(false);
                }
                _logger.Debug("done level: " + level);
                // Stores the start time as text; the _id=? condition targets the same row whose
                // time was read above.
                var values2 = new ContentValues();
                if (synctype == 2) {
                    values2.Put("pubsynctime", syncstarttime.ToString());
                    uri = DataProvider.ContentOrglevelUri;
                }
                else if (synctype == 1) {
                    values2.Put("valsynctime", syncstarttime.ToString());
                    uri = DataProvider.ContentOrglevelUri;
                }
                else if (synctype == 3) {
                    values2.Put(SYNC_STATUS_TIME, syncstarttime.ToString());
                    uri = DataProvider.ContentCollectionUri;
                }
                else if (synctype == 5) {
                    values2.Put("pubsynctime", syncstarttime.ToString());
                    uri = DataProvider.ContentCollectionUri;
                } else if (synctype == 6) {
                    values2.Put("favoritesynctime", syncstarttime.ToString());
                    uri = DataProvider.ContentCollectionUri;
                }
                await _dataProvider.Update(new Uri(uri), values2, "_id=?", new[] { level }, transaction).ConfigureAwait(false);
                return true;
            } catch (Exception e) {
                _logger.Warning(e, "Exception in SyncLevel");
                return false;
            }
        }


        /// <summary>
        /// Returns one operation for a single document, or null when nothing should change or on
        /// any exception. A response without an id yields a delete of every relation of the
        /// requested document, whatever its type.
        /// </summary>
        private async Task<DataProviderOperation> SyncDocument(DocumentRequestSource documentRequest)
        {
            try {
                var queryParams = new List<(string key, object value)>
                {
                    ("id", documentRequest.DocumentId)
                };

                // Only non-empty path and version values are sent as query parameters.
                if (!string.IsNullOrEmpty(documentRequest.DbFilePath))
                {
                    // Forward slashes become backslashes: a/b is sent as a\b.
                    queryParams.Add(("dbfilepath", documentRequest.DbFilePath.Replace("/", @"\")));
                }

                if (!string.IsNullOrEmpty(documentRequest.Version))
                {
                    queryParams.Add(("version", documentRequest.Version));
                }

               var url = await this._urlProvider.GetAsync(BaseEndpoint.Document, "GetDocumentByID", queryParams.ToArray()).ConfigureAwait(false);
                _logger.Debug("sync single document from: " + url?.ToString());

                var document = await GetFromUrl<Document>(url).ConfigureAwait(false);
                // An empty response, and an unmodified document, both produce no operation.
                if (document == null) {
                    _logger.Information("server returned empty response for: " + url?.ToString());
                    return null;
                }

                if (!document.modified) {
                    _logger.Information("skipping synchronization of non modified document: " + url?.ToString());
                    return null;
                }

                if (document.id == null) {
                    _logger.Warning("syncing document that does not exist: " + url?.ToString());
                    var deleteBuilder = DataProviderOperation.NewDelete(new Uri(DataProvider.ContentDocumentRelationUri));
                    deleteBuilder.WithSelection("docid=?", new[] { documentRequest.DocumentId});
                   return deleteBuilder.Build();
                }

                var values = document.GetContentValues(_logger);
                // Same insert rule as SyncLevel, but the ids recorded in alldocs and newdocs come
                // from the request rather than the response.
                if (alldocs.IndexOf(document.id) == -1) {
                    var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentDocumentUri));
                    upsertBuilder.WithValues(values);
                    alldocs.Add(documentRequest.DocumentId);
                    newdocs.Add(documentRequest.DocumentId);
                    totalinserted++;
                    return upsertBuilder.Build();
                }

                // An update is also built for a document already inserted this run when the
                // request has a DbFilePath, including an empty one, since only null skips it here.
                if (newdocs.IndexOf(document.id) == -1 || documentRequest.DbFilePath != null) {
                    var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentDocumentUri));
                    updateBuilder.WithSelection("_id=?", new[] { document.id });
                    values.Remove("_id");
                    updateBuilder.WithValues(values);
                    totalupdated++;
                    return updateBuilder.Build();
                }
                return null;
            } catch (Exception e) {
                _logger.Warning(e, "Exception in SyncDocument");
                return null;
            }
        }
        
        /// <summary>
        /// GetStringAsync throws for a non-success HTTP status, so callers' catch blocks turn
        /// server errors into failed steps. With a factory, instances are created through a
        /// DelegatingCustomCreationConverter built from it; no caller here passes one.
        /// </summary>
        private async Task<T> GetFromUrl<T>(Uri url, Func<T> factory = null)
        {
            var result = await _httpClient.GetStringAsync(url).ConfigureAwait(false);
            return factory == null
                ? Json.Deserialize<T>(result)
                : Json.Deserialize<T>(result, new DelegatingCustomCreationConverter<T>(factory));
        }

        /// <summary>
        /// Reconciles a document's type 1 relations with its semicolon-separated levels string. A
        /// level qualifies when it is in levelstosync or is ****; existing relations are kept,
        /// missing ones created, and every other related id is queued for deletion. For levels
        /// A;B;****, selected A and stored relations A and C: A stays, **** is created, B is
        /// ignored and C is deleted. An empty string changes nothing.
        /// </summary>
        private async Task ProcessDocumentValidForLevels(List<DataProviderOperation> operations, Dictionary<string, string> levelstosync, 
            string docid, string levels, SqliteTransaction transaction)
        {
            if (!levels.Equals(""))
            {
                // Reads relations of every type for the document; DeleteRelation filters on type
                // 1, so ids from other types match nothing when deleted.
                var prevlevels = await _dataProvider
                    .Query(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "relid" }, "docid=?", new[] { docid }, null, c => c.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);

                // The HashSet drops repeated levels in the string, so each relation is queued
                // once.
                var localaccessiblelevels = new HashSet<string>(levels.Split(';'));
                foreach (var doclevel in localaccessiblelevels)
                {
                    if (levelstosync.ContainsKey(doclevel) || doclevel == "****")
                    {
                        if (prevlevels.IndexOf(doclevel) == -1)
                        {
                            operations.Add(CreateRelation(docid, doclevel, 1));
                        }
                        // Removing kept levels leaves only the relations that are no longer wanted
                        // in prevlevels.
                        prevlevels.Remove(doclevel);
                    }
                }
                if (prevlevels.Count > 0)
                {
                    _logger.Debug("Remaining levels to be deleted: {alldocumentlevels}", prevlevels.Count);
                    foreach (var doclevel in prevlevels)
                    {
                        operations.Add(DeleteRelation(docid, doclevel, 1));
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the organisation tree. Ids seen in the response are removed from orgarr, and
        /// whatever remains afterwards is deleted one id at a time. The date sent is the start time
        /// of the last completed org sync, 0 at first, and it is advanced only after the batch and
        /// deletions succeed.
        /// </summary>
        async Task<bool> SyncOrg(long syncstarttime, bool selectalllevels, SqliteTransaction transaction = null)
        {
            try
            {
                _logger.Debug("get org");
                // Snapshot of all local org level ids, taken before the fetch and used as the
                // deletion list.
                var orgarr = await _dataProvider
                    .Query(new Uri(DataProvider.ContentOrglevelUri), new[] { "_id" }, null, null, null, r => r.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);

                var lastsync = _preferences.GetLong(PREFERENCE_LASTORGANIZATIONSYNC, 0);

                _logger.Debug("get org: " + lastsync.ToString());
                var uri = await this._urlProvider.GetAsync(BaseEndpoint.Organization, "aGetOrganisation", ("date", $"{lastsync}")).ConfigureAwait(false);
            
                var orgroot = await GetFromUrl<OrganisationRoot>(uri).ConfigureAwait(false);
                
                _logger.Debug("create operations");

                var operations = new List<DataProviderOperation>();
                // The regional level is stored with an empty parent id and never gets valsync from
                // selectalllevels.
                if (orgroot?.regionalLevel != null){
                    // parse regional node into operations
                    if (orgarr.IndexOf(orgroot.regionalLevel.id) == -1)
                    {
                        var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentOrglevelUri));
                        upsertBuilder.WithValues(orgroot.regionalLevel.getContentValues(""));
                        operations.Add(upsertBuilder.Build());
                        orginserted++;
                    }
                    else
                    {
                        if (orgroot.regionalLevel.modified)
                        {
                            var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentOrglevelUri));
                            updateBuilder.WithSelection("_id=?", new[] { orgroot.regionalLevel.id });
                            var values = orgroot.regionalLevel.getContentValues("");
                            values.Remove("_id");
                            updateBuilder.WithValues(values);
                            operations.Add(updateBuilder.Build());
                            orgupdated++;
                        }
                        // Known ids leave orgarr even when unmodified, so they survive the
                        // deletion pass.
                        orgarr.Remove(orgroot.regionalLevel.id);
                    }
                }

                // parse organisation node into operations
                for (var i = 0; i < orgroot?.organisation?.Length; i++)
                {
                    // Each top-level node is processed with an empty parent; the recursion gives
                    // sublevels their parent's id.
                    ProcessOrganisation(operations, orgarr, orgroot.organisation[i], "", selectalllevels);
                }
                _logger.Debug("delete old from db");

                _logger.Debug("upsert new into db: " + orginserted.ToString());
                _logger.Debug("update in db: " + orgupdated.ToString());
                // Inserts and updates are applied before deletions, so the deletion list reflects
                // the whole response.
                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);

                // delete remaining "orgarr" data since it was not represented in the syncsoftware
                _logger.Debug("deletions: {deletions}", orgarr.Count);
                if (orgarr.Count > 0)
                {
                    foreach (var id in orgarr)
                        await _dataProvider.Delete(new Uri(DataProvider.ContentOrglevelIdUri + "/" + id), null, null, transaction).ConfigureAwait(false);
                }
                // Reached only when nothing above threw, so a failed org sync repeats from the old
                // date.
                _preferences.Set(PREFERENCE_LASTORGANIZATIONSYNC, syncstarttime)
                ;
                _logger.Debug("done org");
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Exception in SyncOrg");
                return false;
            }
        }

        /// <summary>
        /// Always fetches the full list for one level (date 0), matches it by ownId, then deletes
        /// the level's local rows the server did not return. Returns false on any exception.
        /// </summary>
        async Task<bool> SyncLocalAddition(string level, SqliteTransaction transaction = null)
        {
            try
            {
                _logger.Debug("get localaddition: " + level);
                // Only rows whose validfor equals this id are candidates for update and deletion.
                var laarr = await _dataProvider.Query(new Uri(DataProvider.ContentLocalAdditionUri), new[] { "_id" }, "validfor=?", new[] { level }, null, r => r.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);
                var uri = await this._urlProvider.GetAsync(BaseEndpoint.Document, "getlocaladditionsbylevel", ("date", 0), ("id", level)).ConfigureAwait(false);
                var laroot = await GetFromUrl<LocalAdditionsRoot>(uri).ConfigureAwait(false);

               _logger.Debug("localadditions found: {localAdditions}", laroot?.docs?.Length);

               _logger.Debug("create operations");

                _logger.Debug("delete old from db");
                var operations = new List<DataProviderOperation>();
                var inserted = 0;
                var updated = 0;
                for (var i = 0; i < laroot?.docs?.Length; i++)
                {
                    var la = laroot.docs[i];
                    // Inserts have no modified check: every addition in the response is either
                    // inserted or updated.
                    if (laarr.IndexOf(la.ownId) == -1)
                    {
                        inserted++;
                        var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentLocalAdditionUri));
                        upsertBuilder.WithValues(la.GetContentValues());
                        operations.Add(upsertBuilder.Build());
                    }
                    else
                    {
                        updated++;
                        var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentLocalAdditionUri));
                        updateBuilder.WithSelection("_id=?", new[] { la.ownId });
                        var values = la.GetContentValues();
                        values.Remove("_id");
                        updateBuilder.WithValues(values);
                        operations.Add(updateBuilder.Build());
                        // Matched ids leave laarr, so only additions missing from the response are
                        // deleted below.
                        laarr.Remove(la.ownId);
                    }
                }

                _logger.Debug("delete old from db");
                _logger.Debug("insert new into db: {inserts}", inserted);
                _logger.Debug("update in db: {updates}", updated);

                await this._dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);

                // delete remaining "laarr" data since it was not represented in the syncsoftware
                _logger.Debug("deletions: {deletions}", laarr.Count);
                if (laarr.Count > 0)
                {
                    foreach (var id in laarr)
                    {
                        await this._dataProvider
                            .Delete(new Uri(DataProvider.ContentLocalAdditionIdUri + "/" + id), null, null, transaction).ConfigureAwait(false);
                    }

                }
                _logger.Debug("done localaddition");
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Exception in SyncLocalAddition");
                return false;
            }
        }
        
        /// <summary>
        /// Depth-first: first the level itself, then its sublevels with this level as parent. New
        /// levels are inserted, with valsync=1 when selectalllevels is set; existing ones are
        /// updated only when modified but are always removed from orgarr so they survive deletion.
        /// </summary>
        private void ProcessOrganisation(List<DataProviderOperation> operations, List<string> orgarr, OrgLevel lvl, string parentid, bool selectalllevels)
        {
            if (orgarr.IndexOf(lvl.id) == -1)
            {
                var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentOrglevelUri));
                var values = lvl.getContentValues(parentid);
                if (selectalllevels) values.Put("valsync", 1);
                upsertBuilder.WithValues(values);
                operations.Add(upsertBuilder.Build());
                orginserted++;
            }
            else
            {
                if (lvl.modified)
                {
                    var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentOrglevelUri));
                    updateBuilder.WithSelection("_id=?", new[] { lvl.id });
                    var values = lvl.getContentValues(parentid);
                    values.Remove("_id");
                    updateBuilder.WithValues(values);
                    operations.Add(updateBuilder.Build());
                    orgupdated++;
                }
                orgarr.Remove(lvl.id);
            }
            // A null subLevels array ends the recursion for this branch.
            if (lvl.subLevels == null) return;
            for (var i = 0; i < lvl.subLevels.Length; i++)
                ProcessOrganisation(operations, orgarr, lvl.subLevels[i], lvl.id, selectalllevels);
        }

        /// <summary>
        /// Same pattern as SyncOrg applied to collections and keyed by docid. Records with a blank
        /// docid are skipped with a warning, and blank local ids are never deleted.
        /// </summary>
        async Task<bool> SyncCollections(long syncstarttime, SqliteTransaction transaction = null)
        {
            try
            {
                _logger.Debug("get collections");
                var coll = await _dataProvider.Query(new Uri(DataProvider.ContentCollectionUri), new[] {"_id"}, null, null, null, r => r.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);

                var lastsync = _preferences.GetLong(PREFERENCE_LASTCOLLECTIONSSYNC, 0);
                _logger.Debug("get collections: " + lastsync.ToString());

                var uri= await this._urlProvider.GetAsync(BaseEndpoint.Collection, "GetCollectionsApp", ("publisher", "ALL"), ("date", $"{lastsync}")).ConfigureAwait(false);

               var collroot = await GetFromUrl<CollectionsRoot>(uri).ConfigureAwait(false);
                // create operations
               var inserted = 0;
               var updated = 0;
                
                _logger.Debug("create operations");
                var operations = new List<DataProviderOperation>();
                for (var i = 0; i < collroot?.collections?.Length; i++)
                {
                    var coll_rec = collroot.collections[i];
                    // A blank docid would produce a row with an empty key, so such records are
                    // skipped rather than stored.
                    if (string.IsNullOrWhiteSpace(coll_rec.docid))
                    {
                        _logger.Warning("Received collection from server with empty docid: {Collection}", coll_rec.getContentValues());
                        continue;
                    }
                    
                    if (coll.IndexOf(coll_rec.docid) == -1)
                    {
                        var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentCollectionUri));
                        upsertBuilder.WithValues(coll_rec.getContentValues());
                        operations.Add(upsertBuilder.Build());
                        inserted++;
                    }
                    else
                    {
                        if (coll_rec.modified)
                        {
                            var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentCollectionUri));
                            updateBuilder.WithSelection("_id=?", new[] { coll_rec.docid });
                            var values = coll_rec.getContentValues();
                            values.Remove("_id");
                            updateBuilder.WithValues(values);
                            operations.Add(updateBuilder.Build());
                            updated++;
                        }
                        // Known collections leave coll even when unmodified, so only collections
                        // missing from the response are deleted.
                        coll.Remove(coll_rec.docid);
                    }
                }
                _logger.Debug("upsert new into db: " + inserted.ToString());
                _logger.Debug("update in db: " + updated.ToString());
                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);
                _logger.Debug("deletions: {deletions}", coll.Count);
                if (coll.Count > 0)
                {
                    foreach (var id in coll)
                    {
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            await _dataProvider.Delete(new Uri(DataProvider.ContentCollectionIdUri + "/" + id), null, null, transaction).ConfigureAwait(false);
                        }
                    }
                }
                // Advanced only after the batch and deletions succeed, so a failure repeats from
                // the old date.
                _preferences.Set(PREFERENCE_LASTCOLLECTIONSSYNC, syncstarttime);
                _logger.Debug("done collections");
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Exception in SyncCollections");
                return false;
            }
        }

        /// <summary>
        /// Same pattern for templates, plus an image download for every new or modified template
        /// saved as id_imagename. DownloadFile's result is not checked, so the row is queued even
        /// when its image is missing.
        /// </summary>
        async Task<bool> SyncTemplates(long syncstarttime, SqliteTransaction transaction = null)
        {
            try
            {
                _logger.Debug("get collections");

                var templatesarr = await _dataProvider
                    .Query(new Uri(DataProvider.ContentTemplateUri), new[] {"_id"}, null, null, null, r => r.GetString(0), vs => vs.ToList(), transaction).ConfigureAwait(false);

                var lastsync = _preferences.GetLong(PREFERENCE_LASTTEMPLATESYNC, 0);

                _logger.Debug("get templates: {syncdate}",lastsync);
                var uri = await this._urlProvider.GetAsync(BaseEndpoint.Graphics, "GetTemplatesApp", ("date", $"{lastsync}")).ConfigureAwait(false);

                var templates = await GetFromUrl<TemplateRoot>(uri).ConfigureAwait(false);

                _logger.Debug("create operations");
                var inserted = 0;
                var updated = 0;
                var operations = new List<DataProviderOperation>();
                for (var i = 0; i < templates?.templates?.Length; i++)
                {
                    var template = templates.templates[i];
                    if (templatesarr.IndexOf(template.id) == -1)
                    {

                        var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentTemplateUri));
                        var cv = template.getContentValues();
                        upsertBuilder.WithValues(cv);
                        operations.Add(upsertBuilder.Build());

                        // The download path puts the id directly before image/$FILE/; with _id T1
                        // and imagename a.png it ends in T1image/$FILE/a.png, and the file is
                        // saved as T1_a.png.
                        var downloadurl = await this._urlProvider.GetAsync(BaseEndpoint.Graphics, $"vLookupAttachmentsByID/{cv.GetAsString("_id")}image/$FILE/{cv.GetAsString("imagename")}").ConfigureAwait(false);

                        await DownloadFile(downloadurl, cv.GetAsString("_id") + "_" + cv.GetAsString("imagename")).ConfigureAwait(false);

                        inserted++;
                    }
                    else
                    {
                        if (template.modified)
                        {
                            var updateBuilder = DataProviderOperation.NewUpdate(new Uri(DataProvider.ContentTemplateUri));
                            updateBuilder.WithSelection("_id=?", new[] {template.id});
                            var cv = template.getContentValues();
                            cv.Remove("_id");
                            updateBuilder.WithValues(cv);
                            operations.Add(updateBuilder.Build());
                            var downloadurl = await this._urlProvider.GetAsync(BaseEndpoint.Graphics, $"vLookupAttachmentsByID/{template.id}image/$FILE/{cv.GetAsString("imagename")}").ConfigureAwait(false);
                            await DownloadFile(downloadurl, template.id + "_" + cv.GetAsString("imagename")).ConfigureAwait(false);
                            updated++;
                        }

                        // Known templates leave templatesarr even when unmodified, so they are not
                        // deleted below.
                        templatesarr.Remove(template.id);
                    }
                }

                _logger.Debug("upsert new into db: " + inserted.ToString());
                _logger.Debug("update in db: " + updated); 
                
                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);
                _logger.Debug("deletions: {deletions}", templatesarr.Count);
                
                // delete remaining templates since they was not represented in the syncsoftware
                if (templatesarr.Count > 0)
                {
                    foreach (var id in templatesarr)
                    {
                        await _dataProvider.Delete(new Uri(DataProvider.ContentTemplateIdUri + "/" + id), null, null, transaction).ConfigureAwait(false);
                    }
                }
                // Set only after all downloads and deletions, so templates from a failed run are
                // fetched again.
                _preferences.Set(PREFERENCE_LASTTEMPLATESYNC, syncstarttime);
                _logger.Debug("done collections");
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Exception in SyncTemplates");
                return false;
            }
        }
        
        // syncronize all needed app files (css, html)
        async Task<bool> SyncAppFiles(SqliteTransaction transaction = null)
        {
            try
            {
                _logger.Debug("sync app files");

               var url = await this._urlProvider.GetAsync(BaseEndpoint.Admin, "getAppHTMLDocs").ConfigureAwait(false);
                var appsetupdocs = await GetFromUrl<AppSetupDocumentsRoot>(url).ConfigureAwait(false);

                // Every existing row is deleted before the inserts, so the table mirrors the
                // response; a failed fetch throws before this line and the old rows stay.
                await _dataProvider.Delete(new Uri(DataProvider.ContentAppSetupDocumentUri), null, null, transaction).ConfigureAwait(false);

                var operations = new List<DataProviderOperation>();
                for (var i = 0; i < appsetupdocs?.docs?.Length; i++)
                {
                    var doc = appsetupdocs.docs[i];
                    var values = doc.getContentValues();

                    var upsertBuilder = DataProviderOperation.NewInsert(new Uri(DataProvider.ContentAppSetupDocumentUri));
                    upsertBuilder.WithValues(values);
                    operations.Add(upsertBuilder.Build());
                }

                await _dataProvider.ApplyBatch(operations, transaction).ConfigureAwait(false);

                _logger.Debug("sync app files done");
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Exception in SyncAppFiles");
                return false;
            }
        }

        /// <summary>
        /// One entry per relation row of the type, so a document related twice appears twice. Each
        /// pairs docid and dbfilepath with the version from the local document table, or null when
        /// the document is not stored locally; Task.FromResult passes the collected list through as
        /// the result.
        /// </summary>
        async Task<IReadOnlyList<DocumentRequestSource>> GetDocumentRequestSourcesFromRelationType(int relationType, SqliteTransaction transaction=null)
        {
            var documentsToSync = await _dataProvider
                .Query<DocumentRequestSource, IReadOnlyList<DocumentRequestSource>>(new Uri(DataProvider.ContentDocumentRelationUri), new[] { "docid", "dbfilepath" }, "reltype=" + relationType, null, null, async r => {
                    var documentId = r.GetString(0);
                    var columnDbFilePath = r.GetString(1);

                    var version = await _dataProvider
                                      .Query(new Uri(DataProvider.ContentDocumentUri), new[] { "version" }
                                          , "_id=?", new[] {documentId}, null
                                          , c => new DocumentRequestSource(documentId, columnDbFilePath, c.GetString(0)),
                                          vs => vs.FirstOrDefault()
                                          , transaction) 
                                  ?? new DocumentRequestSource(documentId, columnDbFilePath, null);
                    return version;
                }, Task.FromResult, transaction).ConfigureAwait(false);
            return documentsToSync;            
        }
        
        
        /// <summary>
        /// Reads the whole file into memory and then writes it, replacing any file of the same
        /// name; returns false on any exception instead of throwing.
        /// </summary>
        private async Task<bool> DownloadFile(Uri url, string filename)
        {
            try
            { 
                // A bare file name lands in the app data folder, next to the database.
                var path = global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), filename);
                var bytes = await _httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
                await global::System.IO.File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                this._logger.Warning(e, "Exception in DownloadFile");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ends the login status subscription and its connection and disposes the HttpClient; the
        /// instance must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
        }

        /// <summary>
        /// Logs every message and forwards it to the current reporter, if any. The three texts are
        /// joined with ", " even when empty, so text1 X with two empty strings gives "X, , ".
        /// </summary>
        void SendProgressMessage(int status, int progress, string text1, string text2, string progresstext)
        {
            _logger.Information("sendProgressMessage({status}, {progress}, {text1}, {text2}, {progresstext})", status, progress, text1, text2, progresstext);
            _progressReporter?.OnNext(new ProgressInfo(GetProgressStatus(), (Percent)progress
                , string.Join(", ", text1,text2, progresstext), GetFailureReason()));
            // Both failure codes map to Failed; only FailureReason tells them apart, with Login
            // for PROGRESS_STATUS_FAILED_LOGIN.
            ProgressStatus GetProgressStatus()
            {
                return status switch
                {
                    PROGRESS_STATUS_CANCELLED => ProgressStatus.Cancelled,
                    PROGRESS_STATUS_DONE => ProgressStatus.Success,
                    PROGRESS_STATUS_FAILED => ProgressStatus.Failed,
                    PROGRESS_STATUS_FAILED_LOGIN => ProgressStatus.Failed,
                    PROGRESS_STATUS_RUNNING => ProgressStatus.Running,
                    _ => ProgressStatus.Unknown
                };
            }
            
            FailureReason GetFailureReason()
            {
                return status switch
                {
                    PROGRESS_STATUS_FAILED => FailureReason.Unknown,
                    PROGRESS_STATUS_FAILED_LOGIN => FailureReason.Login,
                    _ => FailureReason.None
                };
            }
        }
    }
}
