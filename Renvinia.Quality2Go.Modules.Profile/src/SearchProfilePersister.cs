/*
 * Persists the user's search profile as a JSON array of organization references in a local file.
 * StartAsync, which may run only once per instance, first reads the file. If it holds at least one
 * reference and the user is not logged in, it replaces the profile service's search profile. It
 * then subscribes so that each search profile the service emits is written back to the same file.
 * The path defaults to search-profile.json under the local application data folder but can be
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class SearchProfilePersister : IDisposable
    {
        private static readonly string _defaultFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "search-profile.json");

        private readonly string _filePath;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IProfileService _profileService;
        /// <summary>
        /// Set under the lock in StartAsync, so a second start, even from another thread, throws
        /// instead of adding a second save subscription.
        /// </summary>
        private bool _isInitialized;

        public SearchProfilePersister(
            ILogger logger,
            ILoginService loginService,
            IProfileService profileService,
            string? filePath = default)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _filePath = filePath ?? _defaultFilePath;
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        public async Task StartAsync()
        {
            lock (this)
            {
                if (_isInitialized)
                {
                    throw new InvalidOperationException($"{nameof(SearchProfilePersister)} instance has already been started.");
                }
                _isInitialized = true;
            }

            // Load from file
            if (await ReadFromDiskAsync().ConfigureAwait(false) is { } searchProfiles
                && searchProfiles.Any()
                && _loginService.LoginStatus == LoginStatus.None)
            {
                // Disk contents are applied only when LoginStatus is None. For any other status
                // the file is read but ignored, and the save subscription below overwrites it
                // whenever the service emits.
                _logger.Information("Read {SearchProfileCount} search profiles from disk.", searchProfiles.Count);
                // The update function ignores the current value, so the stored list replaces the
                // profile rather than being merged into it.
                await _profileService.UpdateSearchProfile(_ => searchProfiles).ConfigureAwait(false);
            }

            // Save to file
            _profileService.ConnectSearchProfile()
                .DoAsync(SaveToDiskAsync)
                .Subscribe()
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Returns null for a missing file, a blank file, or a file removed between the Exists
        /// check and opening it. Other exceptions propagate to StartAsync.
        /// </summary>
        private async Task<IReadOnlyCollection<OrganizationRef>?> ReadFromDiskAsync()
        {
            if (!File.Exists(_filePath))
            {
                return default;
            }

            try
            {
                using var reader = new StreamReader(_filePath);
                var text = await reader.ReadToEndAsync().ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(text))
                {
                    return default;
                }

                return Json.Deserialize<OrganizationRef[]>(text, OrganizationRefJsonConverter.Instance);
            }
            catch (FileNotFoundException)
            {
                return default;
            }
        }

        /// <summary>
        /// Only IOException is caught and logged. A failure after the delete leaves no file, and
        /// the next read then returns null.
        /// </summary>
        private async Task SaveToDiskAsync(IOrganizationalAffiliations searchProfile)
        {
            try
            {
                // We need to delete the file before writing to it since trying to write to a file opened with `FileMode.OpenOrCreate` will lead to broken JSON if the existing content length is greater than what we're writing.
                if (File.Exists(_filePath))
                { 
                    File.Delete(_filePath);
                }
                using var writer = new StreamWriter(_filePath, false);
                await writer.WriteAsync(Json.Serialize(EnumerateOrganizationRefs(searchProfile).ToArray(), OrganizationRefJsonConverter.Instance)).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _logger.Error(ex, "Failed to write search profiles to disk.");
            }
        }

        /// <summary>
        /// Flattens the profile with the primary first, then the secondaries. Primary A with
        /// secondaries B and C gives A, B, C; no primary gives B, C; a null profile gives an empty
        /// sequence.
        /// </summary>
        private static IEnumerable<OrganizationRef> EnumerateOrganizationRefs(IOrganizationalAffiliations? searchProfile)
        {
            if (searchProfile == null)
            {
                yield break;
            }
            if (searchProfile.Primary is { } primary)
            {
                yield return primary;
            }
            foreach (var organizationRef in searchProfile.Secondaries)
            {
                yield return organizationRef;
            }
        }

    }
}
