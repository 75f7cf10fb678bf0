/*
 * Mirrors the user's favorites between the local favorites manager and a cloud profile service.
 * StartAsync subscribes to the sync coordinator for login, logout and startup syncs. When one
 * should start and the login is verified, LoadFavoritesAsync downloads the whole list and replaces
 * the local set through the base class; otherwise the progress reporter is completed at once.
 * Single additions and removals from the base class go out as separate add and del requests, and
 * each throws when the server's error code is not zero. The HTTP client and the subscription are
 * both tied to the base class's Disposables.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

using Serilog;

using Newtonsoft.Json;
using static Newtonsoft.Json.JsonConvert;

using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;

using DynamicData;

using Unit = System.Reactive.Unit;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class CloudFavoritesSyncer : FavoritesSyncerBase
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly IUrlProvider _urlProvider;

        /// <summary>
        /// Records whether the most recent sync ran while logged in: true after a completed
        /// download, false after a skipped one.
        /// </summary>
        private bool _favoritesLoaded;

        public CloudFavoritesSyncer(
            ILogger logger,
            IFavoritesManager favoritesManager,
            ILoginService loginService,
            IUrlProvider urlProvider,
            ISyncCoordinator syncCoordinator
        )
            : base(favoritesManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _httpClient = new HttpClient(loginService.WrapHttpMessageHandler())
                .DisposeWith(Disposables);
        }

        public override Task StartAsync()
        {
            // Each sync handed over by the coordinator yields a progress reporter. Both branches
            // below must finish it, by OnCompleted or by disposal, so the coordinator is not left
            // waiting.
            _syncCoordinator
                .ConnectPerformSync(10, SyncReason.Login | SyncReason.Logout | SyncReason.Startup)
                .SelectAndSwitch((s) => s.WhenShouldStart())
                .DoAsync(async (progressReporter) =>
                {
                    if (_loginService.LoginStatus == LoginStatus.Verified)
                    {
                        _logger.Debug("Starting sync: logged in");

                        await LoadFavoritesAsync(progressReporter).ConfigureAwait(false);
                        _favoritesLoaded = true;
                    }
                    else
                    {
                        _logger.Debug("Skipping sync: not logged in");

                        // When not logged in, the local favorites are left untouched; only the
                        // reporter is completed.
                        _favoritesLoaded = false;
                        progressReporter.OnCompleted();
                    }
                })
                .Subscribe()
                .DisposeWith(Disposables);
            // The base start runs after the subscription exists, so no sync request is handled
            // before this syncer is listening.
            return base.StartAsync();
        }

        /// <summary>
        /// The favorite type is sent as its integer enum value. A nonzero error code becomes an
        /// exception carrying the server's message, and it propagates to the base class caller.
        /// </summary>
        protected override async Task OnFavoriteAdded((FavoriteType type, string id) favorite)
        {
            var uri = await _urlProvider.GetProfileAsync("wechat_zsdt_favorites", ("act", "add"), ("doctype", ((int)favorite.type).ToString()), ("doctypeid", favorite.id)).ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(uri).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            var respondText = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = DeserializeAnonymousType(respondText, new { error = 1, message = "error" });
            if (data.error != 0)
            {
                throw new Exception(data.message);
            }
        }

        /// <summary>
        /// Same request and error handling as OnFavoriteAdded, differing only in the act value.
        /// </summary>
        protected override async Task OnFavoriteRemoved((FavoriteType type, string id) favorite)
        {
            var uri = await _urlProvider.GetProfileAsync("wechat_zsdt_favorites", ("act", "del"), ("doctype", ((int)favorite.type).ToString()), ("doctypeid", favorite.id)).ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(uri).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            var respondText = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = DeserializeAnonymousType(respondText, new { error = 1, message = "error" });
            if (data.error != 0)
            {
                throw new Exception(data.message);
            }
        }

        private async Task LoadFavoritesAsync(ISyncProgressReporter progressReporter)
        {
            // The reporter is disposed on every exit, including when the request throws, or the
            // coordinator would wait on this syncer.
            using var _ = progressReporter;
            // Fetches page 1 with a page size of 1000 in a single call. A fresh random number is
            // added to the query so that every request URL differs.
            var uri = await _urlProvider.GetProfileAsync("wechat_my_zsdt_by_ajax", ("p", "1"), ("pagesize", "1000"), ("time", new Random().Next().ToString())).ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(uri).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            // Progress is reported in fixed steps: 0.5 after the download, 0.75 after parsing,
            // then completion.
            progressReporter.OnProgress(0.5, "Favorites downloaded");
            var content = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = DeserializeObject<FavoritesResponse>(content);
            progressReporter.OnProgress(0.75, "Favorites parsed");
            var loadedFavorites = data.GetFavorites();
            // The current set passed in is ignored, so the downloaded list replaces the local
            // favorites outright rather than being merged with them.
            await UpdateFavorites(
                    (_) => loadedFavorites.Select((f) => (f.Doctype, f.Id))
                )
                .ConfigureAwait(false);

            // Completion is signalled before the using block disposes the reporter on exit.
            progressReporter.OnCompleted();
        }
    }
}
