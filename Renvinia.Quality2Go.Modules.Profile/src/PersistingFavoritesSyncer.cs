/*
 * Keeps the favorites list in a JSON file and reloads it when the login status settles or the
 * environment changes. StartAsync subscribes to login status, finishes one load before base
 * startup, and reloads on each later change between Verified and None. OnFavoritesUpdated writes
 * the whole collection back. The file used is picked at each call from the current login status,
 * so reads and writes go to the user file while Verified and to the local file otherwise. An
 * environment switch deletes both files and empties the in-memory favorites, and every
 * subscription ends when the base class's Disposables is disposed.
 */
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class PersistingFavoritesSyncer : FavoritesSyncerBase
    {
        /// <summary>
        /// Optional path and file name stem. Null falls back to _defaultSettingsFilePath, and
        /// GetFavoritesFileName appends the file kind and .json.
        /// </summary>
        private readonly string _favoritesPathAndFileNamePrefix;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;

        /// <summary>
        /// Evaluated on every access, so a login status change between a load and a save changes
        /// which file is written. For example, with stem "fav" the name is "fav.User.json" while
        /// Verified and "fav.Local.json" otherwise.
        /// </summary>
        internal string FileName => GetFavoritesFileName(
            _loginService.LoginStatus == LoginStatus.Verified
                ? FavoritesFile.User
                : FavoritesFile.Local
        );

        public PersistingFavoritesSyncer(
            ILogger logger,
            IFavoritesManager favoritesManager,
            IEnvironmentManager environmentManager,
            ILoginService loginService,
            string favoritesPathAndFileNamePrefix = null
            ) : base(favoritesManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            if (environmentManager == null) throw new ArgumentNullException(nameof(environmentManager));
            // Subscribed in the constructor rather than in StartAsync, so environment switches are
            // handled even before startup.
            environmentManager
                .ConnectSwitchingEnvironment()
                .DoAsync(HandleSwitchEnvironmentAsync)
                .Subscribe()
                .DisposeWith(Disposables);

            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));

            _favoritesPathAndFileNamePrefix = favoritesPathAndFileNamePrefix;
        }

        public override async Task StartAsync()
        {
            // Only the first load sets the result. Later reloads call TrySetResult on an already
            // completed source, which does nothing instead of throwing.
            var firstLoad = new TaskCompletionSource<System.Reactive.Unit>();

            // Filtered before DistinctUntilChanged, so a re-login (Processing) in between does not
            // reload the file over favourites not yet saved.
            _loginService
                .ConnectLoginStatus()
                .Where(status => status == LoginStatus.Verified || status == LoginStatus.None)
                .DistinctUntilChanged()
                .DoAsync(async status =>
                {
                    // On logout (None) the user file is removed, and the load below then reads the
                    // local file, since FileName resolves to Local while the status is not
                    // Verified. On Verified the user file is kept and loaded.
                    if (status != LoginStatus.Verified)
                    {
                        DeleteFavoritesFile(FavoritesFile.User);
                    }

                    await LoadFavoritesFromDisc().ConfigureAwait(false);
                    firstLoad.TrySetResult(System.Reactive.Unit.Default);
                })
                .Subscribe()
                .DisposeWith(Disposables);

            await firstLoad.Task.ConfigureAwait(false); // Wait for initial load before accepting favorites.
            await base.StartAsync().ConfigureAwait(false);
        }

        protected override async Task OnFavoritesUpdated(IReadOnlyCollection<(FavoriteType type, string id)> favorites)
        {
            // Retries come back to back with no delay. With retries at 0 to 4 each failure allows
            // another try, so up to six writes are attempted, and the sixth failure is logged and
            // ends the loop without rethrowing.
            var retries = 0;
            while (true)
            {
                try
                {
                    // Each (type, id) tuple becomes a FavoriteDto, so the file holds an array of
                    // objects with Type and Id, the shape LoadFavoritesFromDisc reads back.
                    var favoritesAsJson = Json.Serialize(favorites
                        .Select(favorite => new FavoriteDto { Type = favorite.type, Id = favorite.id })
                    );

                    await File.WriteAllTextAsync(FileName, favoritesAsJson);
                    _logger.Information("{Count} favorites saved", favorites.Count);
                    break;
                }
                catch (Exception) when (retries < 5)
                {
                    //When writing the file failed, it's mostly because of timing errors in ms - so retrying it again will help (for 5 times) to write it to disc
                    retries++;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "An error occurred while saving favorites to local storage");
                    break;
                }
            }
        }

        private void DeleteFavoritesFile(FavoritesFile favoritesFile)
        {
            // The filter compares before incrementing, so attempts run with retries 0 through 10.
            // The eleventh failure is not caught and propagates to the caller.
            var retries = 0;
            while (true)
            {
                try
                {
                    File.Delete(GetFavoritesFileName(favoritesFile));
                    break;
                }
                catch (Exception) when (retries++ < 10)
                {
                    // Ignore.
                }
            }
        }

        private string GetFavoritesFileName(FavoritesFile favoritesFile)
        {
            // Builds stem.Kind.json from the enum name. With a null stem this gives
            // favorites.Local.json or favorites.User.json under LocalApplicationData.
            return (_favoritesPathAndFileNamePrefix ?? _defaultSettingsFilePath) + "." + favoritesFile + ".json";
        }

        private async Task HandleSwitchEnvironmentAsync(IEnvironmentSwitching environmentSwitching)
        {
            try
            {
                _logger.Information("Clearing favorites due to environment switch...");
                DeleteFavoritesFile(FavoritesFile.Local);
                DeleteFavoritesFile(FavoritesFile.User);
                // Replacing with an empty sequence clears the in-memory favorites once both files
                // are gone.
                await UpdateFavorites(_ => Enumerable.Empty<(FavoriteType, string)>()).ConfigureAwait(false);
                _logger.Information("Cleared favorites due to environment switch.");
            }
            finally
            {
                // In finally, so the switch is told this handler finished even when a delete or
                // the update throws.
                environmentSwitching.ReportHandlerCompleted();
            }
        }

        private async Task LoadFavoritesFromDisc()
        {
            string? favoritesAsJson = null;
            try
            {
                // A missing file and a read exception both leave the JSON null, which is then
                // treated as an empty list.
                if (File.Exists(FileName))
                {
                    favoritesAsJson = await File.ReadAllTextAsync(FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Couldn't read favorites from disc: " + ex.Message);
            }

            if (string.IsNullOrEmpty(favoritesAsJson))
            {
                favoritesAsJson = "[]";
            }

            List<FavoriteDto> loadedFavorites;
            try
            {
                // The JSON text null deserializes to a null list, hence the fallback to an empty
                // one.
                loadedFavorites = JsonConvert.DeserializeObject<List<FavoriteDto>>(favoritesAsJson) ?? new List<FavoriteDto>();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Exception occurred deserializing favorites json.");

                // A file that cannot be parsed is removed along with the other kind, so the next
                // load starts from an empty list instead of failing again.
                DeleteFavoritesFile(FavoritesFile.Local);
                DeleteFavoritesFile(FavoritesFile.User);

                loadedFavorites = new List<FavoriteDto>();
            }
            // The update ignores the current favorites and replaces them with the loaded ones.
            await UpdateFavorites(_ => loadedFavorites.Select(f => (f.Type, f.Id))).ConfigureAwait(false);

            _logger.Information("{Count} favorites loaded", loadedFavorites.Count);
        }

        private enum FavoritesFile
        {
            Local, User
        }

        /// <summary>
        /// Shape of one array element in the favorites file.
        /// </summary>
        private class FavoriteDto
        {
            public FavoriteType Type { get; set; }
            public string Id { get; set; }
        }

        /// <summary>
        /// Default stem when no prefix is given, which yields favorites.Local.json and
        /// favorites.User.json under LocalApplicationData.
        /// </summary>
        private static readonly string _defaultSettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "favorites"
        );
    }
}
