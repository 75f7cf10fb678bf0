/*
 * Supplies app setup values from a preference store scoped under "AppSetup", each handed out as a
 * task that completes only once a load gate has been opened. StartAsync may run only once. It
 * subscribes to environment switches, starts loading the setup and then opens the gate held in
 * _waitForLoad, waiting for that load first only when the stored load time is DateTime.MinValue.
 * Every switch reloads the setup after the gate opens and then reports its handler done. The
 * SetAndRaiseIfChanged helpers write a value only when it differs from the stored one and publish
 * each change on the property-changed stream.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common
{
    public partial class SyncingAppSetupAccessor : IAppSetupAccessor
    {
        /// <summary>
        /// Preference key for the time of the last app setup load; StartAsync treats
        /// DateTime.MinValue under this key as the case where it must wait for the load.
        /// </summary>
        public const string LastAppSetupLoadTimeKey = "LastAppSetupLoadTime";

        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IConnectivity       _connectivity;
        private readonly IEnvironmentManager _environmentManager;
        private readonly HttpClient          _httpClient = new HttpClient();
        private readonly ILogger            _logger;
        private readonly IScopedPreferences _preferences;
        /// <summary>
        /// A plain subject with no replay, so subscribers see only changes raised after they
        /// subscribe and must read the current value separately.
        /// </summary>
        private readonly ISubject<KeyValuePair<string, object>> _propertyChanged = new Subject<KeyValuePair<string, object>>();
        /// <summary>
        /// Load gate: it starts as true (closed), and StartAsync pushes false to release every
        /// waiting getter; as a BehaviorSubject it also replays false to later callers.
        /// </summary>
        private readonly ISubject<bool>                         _waitForLoad     = new BehaviorSubject<bool>(true);
        private          bool                                   _hasStarted;


        public SyncingAppSetupAccessor(ILogger logger, IPreferences preferences, IEnvironmentManager environmentManager,
                                       IConnectivity connectivity)
        {
            // Every key this class reads or writes lives in the preference scope named "AppSetup".
            _preferences        = (preferences        ?? throw new ArgumentNullException(nameof(preferences)))
               .WithSharedName("AppSetup");
            _environmentManager = environmentManager ?? throw new ArgumentNullException(nameof(environmentManager));
            _connectivity       = connectivity       ?? throw new ArgumentNullException(nameof(connectivity));
            _logger             = logger             ?? throw new ArgumentNullException(nameof(logger));
        }


        public IObservable<KeyValuePair<string, object>> ConnectPropertyChanged() => _propertyChanged;


        public void Dispose()
        {
            _httpClient?.Dispose();
            _disposables.Dispose();
        }


        public async Task StartAsync()
        {
            // The lock makes the check and the set of _hasStarted a single step, so of two
            // concurrent calls only one passes and the other throws.
            lock (this) {
                if (_hasStarted)
                    throw new InvalidOperationException(@"Component can only be started once.");

                _hasStarted = true;
            }

           _environmentManager.ConnectSwitchingEnvironment()
                              .DoAsync(HandleEnvironmentSwitching)
                              .Subscribe()
                              .DisposeWith(_disposables);

           var reloadTask = LoadAppSetupAsync();

           // When the stored load time is DateTime.MinValue, the first load is awaited before the
           // gate opens, and an exception from it leaves StartAsync before false is pushed.
           // Otherwise getters are released at once with the stored values while the reload
           // continues.
           var lastSyncTime = _preferences.GetDateTime(LastAppSetupLoadTimeKey);
           if (lastSyncTime == DateTime.MinValue)
               await reloadTask.ConfigureAwait(false);

            _waitForLoad.OnNext(false);
        }


        private async Task HandleEnvironmentSwitching(IEnvironmentSwitching e)
        {
            // Waiting on the gate means a switch arriving during startup reloads only after
            // StartAsync has released the getters.
            try {
                await WhenLoadedAsync().ConfigureAwait(false);
                await LoadAppSetupAsync().ConfigureAwait(false);
            }
            finally {
                // Reported in finally, so the switch learns this handler is finished even when
                // waiting or loading throws.
                e.ReportHandlerCompleted();
            }
        }


        /// <summary>
        /// Each getter below waits for the load gate, then reads the preference stored under its
        /// own property name.
        /// </summary>
        public Task<Uri?> AdminBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(AdminBaseEndpoint)));

        public Task<Uri?> CollectionBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(CollectionBaseEndpoint)));

        public Task<Uri?> DocumentBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(DocumentBaseEndpoint)));

        public Task<IReadOnlyCollection<string>> DocumentInformation =>
            WhenLoadedAsync(() => _preferences.GetStrings(nameof(DocumentInformation)));

        public Task<Uri?> Domain =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(Domain)));

        public Task<IReadOnlyCollection<string>> EnabledFilters =>
            WhenLoadedAsync(() => _preferences.GetStrings(nameof(EnabledFilters)));

        public Task<Uri?> FavoriteBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(FavoriteBaseEndpoint)));

        public Task<Uri?> GraphicsBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(GraphicsBaseEndpoint)));

        public Task<Uri?> MyPageBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(MyPageBaseEndpoint)));

        /// <summary>
        /// Passes 2 as the fallback when nothing is stored.
        /// </summary>
        public Task<int> NumberOfOrganizationalLevels =>
            WhenLoadedAsync(() => _preferences.GetInt(nameof(NumberOfOrganizationalLevels), 2));

        public Task<Uri?> OrganizationBaseEndpoint =>
            WhenLoadedAsync(() => _preferences.GetUri(nameof(OrganizationBaseEndpoint)));

        public Task<bool> SelectAllLevelsForSync =>
            WhenLoadedAsync(() => _preferences.GetBool(nameof(SelectAllLevelsForSync)));

        /// <summary>
        /// The TimeSpan.MaxValue fallback is the value PeriodicSyncer treats as periodic sync
        /// turned off.
        /// </summary>
        public Task<TimeSpan> SyncInterval =>
            WhenLoadedAsync(() => _preferences.GetTimeSpan(nameof(SyncInterval), TimeSpan.MaxValue));

        public Task<IReadOnlyList<TabNames>> Tabs =>
            WhenLoadedAsync(() => ParseTabsPreference(_preferences.GetStrings(nameof(Tabs))));

        public Task<bool> UseApproval =>
            WhenLoadedAsync(() => _preferences.GetBool(nameof(UseApproval)));

        public Task<bool> UseEmergency =>
            WhenLoadedAsync(() => _preferences.GetBool(nameof(UseEmergency)));

        public Task<bool> UsePrivateNotes =>
            WhenLoadedAsync(() => _preferences.GetBool(nameof(UsePrivateNotes)));

        public Task<bool> UseReaderReceipt =>
            WhenLoadedAsync(() => _preferences.GetBool(nameof(UseReaderReceipt)));

        /// <summary>
        /// Each stored string is parsed with new Version inside the accessor, so an entry that is
        /// not a valid version string makes the returned task fault.
        /// </summary>
        public Task<IReadOnlyCollection<Version>> ValidVersions =>
            WhenLoadedAsync<IReadOnlyCollection<Version>>(() => _preferences.GetStrings(nameof(ValidVersions))
                                                                            .Select(v => new Version(v))
                                                                            .ToImmutableList());


        /// <summary>
        /// Reads the current value with default(T) as the fallback, and only on inequality writes
        /// the new value and publishes key and value. With nothing stored, setting false, 0 or null
        /// therefore writes nothing and raises no event.
        /// </summary>
        private void SetAndRaiseIfChanged<T>(string key, T value, Func<string, T, T> getter, Action<string, T> setter)
        {
            if (Equals(getter(key, default!), value))
                return;

            setter(key, value);
            _propertyChanged.OnNext(new KeyValuePair<string, object>(key, value!));
        }

        /// <summary>
        /// Collection variant: the items are stored as their ToString text, for example Version 1.2
        /// as "1.2", while the event carries the original typed collection.
        /// </summary>
        private void SetAndRaiseIfChanged<T>(string key, IReadOnlyCollection<T> value, Func<string, IReadOnlyCollection<string>?, IReadOnlyCollection<string>?> getter, Action<string, IReadOnlyCollection<string>?> setter)
        {
            if (Equals(getter(key, default), value))
                return;

            setter(key, value.Select(v => v!.ToString()).ToList()!);
            _propertyChanged.OnNext(new KeyValuePair<string, object>(key, value));
        }


        /// <summary>
        /// Completes at the first false from the gate. Before StartAsync opens the gate it waits;
        /// afterwards it completes at once because the BehaviorSubject replays the latest value.
        /// </summary>
        private Task WhenLoadedAsync() => _waitForLoad.Where(v => !v).FirstAsync().ToTask();


        private async Task<T> WhenLoadedAsync<T>(Func<T> accessor)
        {
            if (accessor == null)
                throw new ArgumentNullException(nameof(accessor));

            await WhenLoadedAsync().ConfigureAwait(false);
            return accessor();
        }


        /// <summary>
        /// Parses each name case-insensitively as a TabNames member, falls back to the legacy
        /// mapping and drops names that neither recognises; null input gives an empty list. For
        /// example, ["dokumenter", "Favorites"] gives [Documents, Favorites].
        /// </summary>
        private static IReadOnlyList<TabNames> ParseTabsPreference(IEnumerable<string>? values) =>
            values
               ?.Select(n => Enum.TryParse(n, ignoreCase: true, out TabNames tn) ? (TabNames?)tn : MapLegacyTabName(n))
               .Where(tn => tn.HasValue)
               .Select(v => v!.Value)
               .ToImmutableList() ?? ImmutableList<TabNames>.Empty;


        /// <summary>
        /// Maps the older tab names, compared in lower case, to their TabNames members; null or any
        /// other text yields null.
        /// </summary>
        internal static TabNames? MapLegacyTabName(string str)
        {
            switch (str?.ToLowerInvariant()) {
            case "favoritter":
                return TabNames.Favorites;
            case "quickguides":
                return TabNames.Quickguides;
            case "dokumenter":
                return TabNames.Documents;
            }
            return null;
        }


        /// <summary>
        /// Shape of the app setup JSON read with Newtonsoft.Json; JsonProperty gives the wire name
        /// wherever it differs from the property name. Endpoints arrive here as strings, while the
        /// getters above return URIs from the preference store.
        /// </summary>
        public class AppSetupDto
        {
            [JsonProperty("AdminDatabase")]
            public string AdminBaseEndpoint { get; set; }

            [JsonProperty("AllowBgSync")]
            public bool AllowBackgroundSync { get; set; }

            [JsonProperty("AllowBgSyncCellular")]
            public bool AllowBackgroundSyncOnCellular { get; set; }

            [JsonProperty("CollectionDatabase")]
            public string CollectionBaseEndpoint { get; set; }

            [JsonProperty("ContainerDatabase")]
            public string DocumentBaseEndpoint { get; set; }

            [JsonProperty("MetadataDocInfo")]
            public IReadOnlyCollection<string>? DocumentInformation { get; set; }

            [JsonProperty("MetadataFilter")]
            public IReadOnlyCollection<string>? EnabledFilters { get; set; }

            [JsonProperty("FavoriteDatabase")]
            public string FavoriteBaseEndpoint { get; set; }

            [JsonProperty("GraphicsDatabase")]
            public string GraphicsBaseEndpoint { get; set; }

            [JsonProperty("MyPageDatabase")]
            public string MyPageBaseEndpoint { get; set; }

            [JsonProperty("NrOfHoursBetweenSync")]
            public int NumberOfHoursBetweenSync { get; set; }

            [JsonProperty("NrOfOrgLevels")]
            public int NumberOfOrganizationalLevels { get; set; }

            [JsonProperty("OrganisationDatabase")]
            public string OrganizationBaseEndpoint { get; set; }

            [JsonProperty("SelectAllLevelsForSync")]
            public bool SelectAllLevelsForSync { get; set; }

            /// <summary>
            /// There are five separate tab slots here, whereas the Tabs getter reads one stored
            /// list of names.
            /// </summary>
            [JsonProperty("TabBar1")]
            public string TabBar1 { get; set; }

            [JsonProperty("TabBar2")]
            public string TabBar2 { get; set; }

            [JsonProperty("TabBar3")]
            public string TabBar3 { get; set; }

            [JsonProperty("TabBar4")]
            public string TabBar4 { get; set; }

            [JsonProperty("TabBar5")]
            public string TabBar5 { get; set; }

            [JsonProperty("UseApproval")]
            public bool UseApproval { get; set; }

            [JsonProperty("UseEmergency")]
            public bool UseEmergency { get; set; }

            [JsonProperty("UsePrivateNotes")]
            public bool UsePrivateNotes { get; set; }

            [JsonProperty("UseReadReceipt")]
            public bool UseReaderReceipt { get; set; }

            [JsonProperty("ValidVersions")]
            public IReadOnlyCollection<Version> ValidVersions { get; set; }
        }
    }
}
