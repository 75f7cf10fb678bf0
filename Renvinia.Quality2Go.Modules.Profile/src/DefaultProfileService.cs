/*
 * Keeps the signed-in user's organizational affiliations and an optional search override in two
 * behavior subjects, and passes favorites and task calls straight through to injected managers.
 * Start hooks the sync coordinator: on qualifying syncs it may clear both subjects and, once login
 * is verified, fetches the profile over HTTP through GetUserProfileAsync and publishes the result.
 * An environment switch clears the user profile so it is reloaded later. Readers fall back from
 * search override to user profile to UserProfile.Empty, so the properties never return null.
 * Nothing is loaded until Start is called, and Dispose releases the HTTP client and the sync
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    public class DefaultProfileService : IProfileService, IDisposable
    {
        private readonly IEnvironmentManager _environmentManager;
        private readonly IFavoritesManager _favoritesManager;
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly ITasksManager _taskManager;
        private readonly IUrlProvider _urlProvider;

        /// <summary>
        /// Owns the HttpClient and the sync subscription created in Start.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Null means no search override is set, so SearchProfile and ConnectSearchProfile fall
        /// back to the user profile.
        /// </summary>
        private readonly BehaviorSubject<SearchProfiles> _searchProfile = new BehaviorSubject<SearchProfiles>(null);
        /// <summary>
        /// Null means the profile has not been loaded yet or was cleared by a login, manual sync or
        /// environment switch.
        /// </summary>
        private readonly BehaviorSubject<UserProfile> _userProfile = new BehaviorSubject<UserProfile>(null);

        public DefaultProfileService(
            ILogger logger,
            IUrlProvider urlProvider,
            ILoginService loginService,
            IFavoritesManager favoritesManager,
            ISyncCoordinator syncCoordinator,
            IEnvironmentManager environmentManager,
            ITasksManager tasksManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _urlProvider =  urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _favoritesManager = favoritesManager ?? throw new ArgumentNullException(nameof(favoritesManager));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _environmentManager = environmentManager ?? throw new ArgumentNullException(nameof(environmentManager));
            _taskManager = tasksManager ?? throw new ArgumentNullException(nameof(tasksManager));

            // The client is built on the handler supplied by the login service, so every profile
            // request passes through it.
            _httpClient = new HttpClient(loginService.WrapHttpMessageHandler()).DisposeWith(_disposables);
        }

        public IReadOnlyCollection<(FavoriteType type, string id)> Favorites => _favoritesManager.Favorites;
        
        public IOrganizationalAffiliations OrganizationalAffiliations => _userProfile.Value ?? UserProfile.Empty;
        
        public IOrganizationalAffiliations SearchProfile => _searchProfile.Value ?? OrganizationalAffiliations;

        public string UserName => _userProfile.Value?.UserName;
        
        /// <summary>
        /// New subscribers first get the current value, which may be null. Repeats are filtered
        /// with UserProfile equality, which compares only Primary and Secondaries, so a change of
        /// user name alone is not emitted.
        /// </summary>
        public IObservable<IOrganizationalAffiliations> ConnectOrganizationalAffiliations() => _userProfile.DistinctUntilChanged();

        /// <summary>
        /// Both subjects replay their current value, so this emits on subscribe and again whenever
        /// either one changes. Unlike the SearchProfile property, it can emit null when neither
        /// profile is set, and it does not filter repeats.
        /// </summary>
        public IObservable<IOrganizationalAffiliations> ConnectSearchProfile() =>
            _searchProfile.Cast<IOrganizationalAffiliations>()
                .CombineLatest(_userProfile.Cast<IOrganizationalAffiliations>(), (searchProfile, userProfile) => searchProfile ?? userProfile);

        public IObservable<IChangeSet<ITask, string>> ConnectTasks(out IObservable<Unit> firstLoad, bool includeCompleted) =>
            _taskManager.ConnectTasks(out firstLoad, includeCompleted);

        /// <summary>
        /// A null profile maps to a null name, and consecutive equal names are emitted only once.
        /// </summary>
        public IObservable<string> ConnectUserName() => _userProfile.Select(p => p?.UserName).DistinctUntilChanged();

        public void Dispose() => _disposables.Dispose();

        /// <summary>
        /// Each call adds another pair of subscriptions, so Start is meant to run once per
        /// instance.
        /// </summary>
        public void Start()
        {
            // Reacts only to the listed reasons. Startup and DataMissing syncs keep the current
            // profiles, while Login and Manual syncs reset them first.
            _syncCoordinator
                .ConnectPerformSync(10, 
                    SyncReason.DataMissing | SyncReason.Startup | SyncReason.Login | SyncReason.Manual)
                .DoAsync(async p =>
                    {
                        // when a user logs in or the data is refreshed, reset
                        // the current search and user profiles
                        if (p.Reason.HasFlag(SyncReason.Login) || p.Reason.HasFlag(SyncReason.Manual))
                        {
                            _searchProfile.OnNext(null);
                            _userProfile.OnNext(null);
                        }

                        // When login is not verified, no fetch happens, but the sync is still
                        // marked complete so the coordinator is not left waiting.
                        if (_loginService.LoginStatus == LoginStatus.Verified)
                        {
                            // Waits until the coordinator lets this handler start. The reporter it
                            // returns is disposed by GetUserProfileAsync.
                            var progress = await p.WhenShouldStart().ConfigureAwait(false);
                            // A failed fetch yields null, so the published value becomes null
                            // rather than keeping the old profile.
                            _userProfile.OnNext(await GetUserProfileAsync(progress).ConfigureAwait(false));
                        }

                        p.MarkComplete();
                    })
                .Subscribe()
                .DisposeWith(_disposables);

            _environmentManager.ConnectSwitchingEnvironment()
                .Subscribe(e =>
                {
                    // Make sure we reload organization data the next time it's needed
                    try
                    {
                        _userProfile.OnNext(null);
                    }
                    finally
                    {
                        // Done in finally so the environment switch is always told that this
                        // handler is finished, even if a subscriber throws during OnNext.
                        e.ReportHandlerCompleted();
                    }
                });
        }

        /// <summary>
        /// Runs synchronously despite being async. The updater gets the current affiliations, never
        /// null. Its result is split into primary and secondaries: [A, B, C] gives primary A with
        /// secondaries B and C. A null or empty result clears the affiliations and keeps the user
        /// name.
        /// </summary>
        public async Task UpdateOrganizationalAffiliations(
            Func<IOrganizationalAffiliations, IReadOnlyCollection<OrganizationRef>> organizationalAffiliationsUpdater)
        {
            if (organizationalAffiliationsUpdater == null) throw new ArgumentNullException(nameof(organizationalAffiliationsUpdater));

            var organizationRefsOrNull = organizationalAffiliationsUpdater(OrganizationalAffiliations);
            var userProfile = organizationRefsOrNull == null
                ? new UserProfile(_userProfile.Value?.UserName, null)
                : new UserProfile(_userProfile.Value?.UserName,
                    organizationRefsOrNull.FirstOrDefault(),
                    organizationRefsOrNull.Skip(1));

            _userProfile.OnNext(userProfile);
        }

        /// <summary>
        /// The updater gets the current search profile, which is the override or else the user
        /// affiliations. A null or empty result removes the override, so searching falls back to
        /// the user profile. Otherwise the first entry becomes the primary.
        /// </summary>
        public async Task UpdateSearchProfile(
            Func<IOrganizationalAffiliations, IReadOnlyCollection<OrganizationRef>> organizationalAffiliationsUpdater)
        {
            if (organizationalAffiliationsUpdater == null) throw new ArgumentNullException(nameof(organizationalAffiliationsUpdater));

            var organizationRefsOrNull = organizationalAffiliationsUpdater(SearchProfile);
            var searchProfile = organizationRefsOrNull == null || !organizationRefsOrNull.Any()
                ? null
                : new SearchProfiles(organizationRefsOrNull.First(), organizationRefsOrNull.Skip(1));

            _searchProfile.OnNext(searchProfile);
        }

        IObservable<IChangeSet<(FavoriteType type, string id), (FavoriteType type, string id)>> IProfileService.ConnectFavorites(out IObservable<Unit> firstLoad) =>
            _favoritesManager.ConnectFavorites(out firstLoad);

        IObservable<bool> IProfileService.ConnectIsFavorite(FavoriteType type, string id) =>
            _favoritesManager.ConnectIsFavorite(type, id);

        /// <summary>
        /// Returns null, never throws, when the request fails, the response reports failure or the
        /// user name is blank.
        /// </summary>
        private async Task<UserProfile> GetUserProfileAsync(ISyncProgressReporter progressReporter)
        {
            // the progress reporter is disposed when done
            using (progressReporter)
            {
                try
                {
                    var makeUrl = await _urlProvider.GetAsync(BaseEndpoint.MyPage, "GetUserOrgLevel").ConfigureAwait(false);
                    // Half progress is reported once the URL is resolved, before the request is
                    // sent.
                    progressReporter.OnNext((0.5, "Organizational affiliations downloaded"));

                    using (var responseMessage = await _httpClient.GetAsync(makeUrl).ConfigureAwait(false))
                    {
                        // A non-success status throws here and is turned into a null result by the
                        // catch below.
                        responseMessage.EnsureSuccessStatusCode();
                        var dto = Json.Deserialize<GetUserOrgLevelDto>(
                            await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                        if (!dto.Success || string.IsNullOrWhiteSpace(dto.Data?.UserName)) return null;

                        var data = dto.Data;
                        progressReporter.OnSuccess("Organizational affiliations updated");

                        // The only affiliation is a primary built from Level1 and the
                        // concatenation of Level1 and Level2, so Level1 "X" and Level2 "Y" give
                        // the arguments "X" and "XY". No secondaries are set.
                        return new UserProfile(
                            data.UserName,
                            new OrganizationRef(
                                data.Level1,
                                data.Level1 + data.Level2));
                    }
                }
                catch (Exception e)
                {
                    // Logged as a warning only; callers see a null profile.
                    _logger.Warning(e, $"Exception occurred accessing user profile: {e.Message}");
                    return null;
                }
            }
        }

        Task IProfileService.UpdateFavorite(FavoriteType type, string id, bool isFavorite) =>
            _favoritesManager.UpdateFavorite(type, id, isFavorite);

        Task IProfileService.UpdateFavorites(Func<IReadOnlyCollection<(FavoriteType type, string id)>, IEnumerable<(FavoriteType type, string id)>> favoritesUpdater) =>
            _favoritesManager.UpdateFavorites(favoritesUpdater);

        /// <summary>
        /// Shape of the JSON body returned by the user organization level endpoint.
        /// </summary>
        private class GetUserOrgLevelDto
        {
            public GetUserOrgLevelDtoData Data { get; set; }

            public bool Success { get; set; }

            public class GetUserOrgLevelDtoData
            {
                public string Level1 { get; set; }

                public string Level1Text { get; set; }

                public string Level2 { get; set; }

                public string Level2Text { get; set; }

                public string UserName { get; set; }
            }
        }

        /// <summary>
        /// Immutable affiliations of the signed-in user. Equality and hashing ignore UserName.
        /// </summary>
        private class UserProfile : IOrganizationalAffiliations, IEquatable<UserProfile>
        {
            /// <summary>
            /// No user name, no primary and an empty Secondaries list.
            /// </summary>
            public static readonly IOrganizationalAffiliations Empty = new UserProfile(null, null);

            /// <summary>
            /// Called with no secondaries, this passes an empty array and so gets an empty list.
            /// </summary>
            public UserProfile(string userName, OrganizationRef primary, params OrganizationRef[] secondaries) :
                this(userName, primary, (IEnumerable<OrganizationRef>)secondaries)
            { }
            
            public UserProfile(string userName, OrganizationRef primary, IEnumerable<OrganizationRef> secondaries)
            {
                // Whitespace-only names are stored as null, so UserName and ConnectUserName never
                // expose a blank string.
                UserName = string.IsNullOrWhiteSpace(userName) ? null : userName;
                Primary = primary;
                // Null entries are dropped and a null sequence becomes an empty list, so
                // Secondaries is never null. Equals, GetHashCode and ToString depend on that.
                Secondaries = secondaries?.Where(r => r != null).ToImmutableList() ?? ImmutableList<OrganizationRef>.Empty;
            }

            public OrganizationRef Primary { get; }

            public IReadOnlyCollection<OrganizationRef> Secondaries { get; }

            public string UserName { get; }

            #region IEquatable<UserProfile>

            public bool Equals(UserProfile other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                // Order matters: secondaries [B, C] and [C, B] are not equal.
                return Equals(Primary, other.Primary) && Secondaries.SequenceEqual(other.Secondaries);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((UserProfile) obj);
            }

            /// <summary>
            /// The XOR fold ignores order, which still fits the order-sensitive Equals because
            /// equal lists always produce equal hashes.
            /// </summary>
            public override int GetHashCode() =>
                ((Primary?.GetHashCode() ?? 0) * 397) ^ Secondaries.Aggregate(0, (p, c) => p ^ c.GetHashCode());

            /// <summary>
            /// Primary A with secondaries B and C prints "A (B, C)"; without a primary it prints
            /// the fixed text.
            /// </summary>
            public override string ToString()
            {
                if (Primary == null) return "no affiliations";
                return Secondaries.Any()
                    ? $"{Primary} ({string.Join(", ", Secondaries)})"
                    : $"{Primary}";
            }

            /// <summary>
            /// The static object Equals handles nulls on both sides before calling the override
            /// above.
            /// </summary>
            public static bool operator ==(UserProfile left, UserProfile right) => Equals(left, right);

            public static bool operator !=(UserProfile left, UserProfile right) => !Equals(left, right);

            #endregion
        }

        /// <summary>
        /// Same structure and equality rules as UserProfile but without a user name. Used only as
        /// the search override.
        /// </summary>
        private class SearchProfiles : IOrganizationalAffiliations, IEquatable<SearchProfiles>
        {
            /// <summary>
            /// The cast picks the params overload, and the null array becomes an empty Secondaries
            /// list.
            /// </summary>
            public static readonly IOrganizationalAffiliations Empty = new SearchProfiles(null, (OrganizationRef[])null);

            public SearchProfiles(OrganizationRef primary, params OrganizationRef[] secondaries) :
                this(primary, (IEnumerable<OrganizationRef>)secondaries)
            { }
            public SearchProfiles(OrganizationRef primary, IEnumerable<OrganizationRef> secondaries)
            {
                Primary = primary;
                // Same normalization as UserProfile: nulls dropped and Secondaries never null.
                Secondaries = secondaries?.Where(r => r != null).ToImmutableList() ?? ImmutableList<OrganizationRef>.Empty;
            }

            public OrganizationRef Primary { get; }

            public IReadOnlyCollection<OrganizationRef> Secondaries { get; }

            #region IEquatable<SearchProfiles>

            public bool Equals(SearchProfiles other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                // Order-sensitive, like UserProfile.
                return Equals(Primary, other.Primary) && Secondaries.SequenceEqual(other.Secondaries);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((SearchProfiles) obj);
            }

            /// <summary>
            /// Order-insensitive XOR hash, matching the UserProfile scheme.
            /// </summary>
            public override int GetHashCode() =>
                ((Primary?.GetHashCode() ?? 0) * 397) ^ Secondaries.Aggregate(0, (p, c) => p ^ c.GetHashCode());

            public override string ToString()
            {
                if (Primary == null) return "no affiliations";
                return Secondaries.Any()
                    ? $"{Primary} ({string.Join(", ", Secondaries)})"
                    : $"{Primary}";
            }

            /// <summary>
            /// Null-safe through the static object Equals.
            /// </summary>
            public static bool operator ==(SearchProfiles left, SearchProfiles right) => Equals(left, right);

            public static bool operator !=(SearchProfiles left, SearchProfiles right) => !Equals(left, right);

            #endregion
        }
    }
}
