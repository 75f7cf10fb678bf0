/*
 * Downloads the app setup JSON and copies each of its fields into the preferences store, raising a
 * change notification for each field whose value differs from the stored one. The endpoint is
 * looked up per environment with a shared fallback, and nothing is fetched when it is missing,
 * relative or the device is offline. Every field goes through SetAndRaiseIfChanged with the
 * preferences' Get and Set. An exception part-way is caught and logged, so fields already written
 * keep their new values while the rest keep their old ones.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Newtonsoft.Json;

namespace Renvinia.Quality2Go.Modules.Common
{
    public partial class SyncingAppSetupAccessor
    {
        /// <summary>
        /// Fetches the app setup (URL from the preference "AppSetupEndpoint", e.g. App.config, or
        /// "TestAppSetupEndpoint" etc. for the current environment) and stores it. Offline or on
        /// failure the stored setup is kept and the error is logged, so start-up and switches go on.
        /// </summary>
        private async Task LoadAppSetupAsync()
        {
            // The environment-specific key wins; e.g. with CurrentEnvironment "Test" the key is
            // "TestAppSetupEndpoint", and only when that has no value does the plain
            // "AppSetupEndpoint" value serve as the default.
            var url = _preferences.GetUri($"{_environmentManager.CurrentEnvironment}AppSetupEndpoint", _preferences.GetUri("AppSetupEndpoint"));
            // A relative URL is rejected here because the Domain step below needs an absolute base
            // for new Uri(url, "/").
            if (url == null || !url.IsAbsoluteUri || _connectivity.Level == ConnectivityLevel.Offline)
            {
                _logger.Warning("App setup not loaded (offline or no AppSetupEndpoint); keeping the stored setup.");
                return;
            }

            try
            {
                var json = await _httpClient.GetStringAsync(url).ConfigureAwait(false);
                // An empty body or the JSON literal null deserializes to null; the throw sends
                // that case to the catch, like a network or parse error.
                var dto = JsonConvert.DeserializeObject<AppSetupDto>(json) ?? throw new InvalidOperationException("Empty app setup.");

                // SetUri leaves the stored endpoint in place when the setup's value is missing or
                // not an absolute URI, so one bad entry does not clear a working endpoint.
                SetUri(nameof(AdminBaseEndpoint), dto.AdminBaseEndpoint);
                SetUri(nameof(CollectionBaseEndpoint), dto.CollectionBaseEndpoint);
                SetUri(nameof(DocumentBaseEndpoint), dto.DocumentBaseEndpoint);
                SetUri(nameof(FavoriteBaseEndpoint), dto.FavoriteBaseEndpoint);
                SetUri(nameof(GraphicsBaseEndpoint), dto.GraphicsBaseEndpoint);
                SetUri(nameof(MyPageBaseEndpoint), dto.MyPageBaseEndpoint);
                SetUri(nameof(OrganizationBaseEndpoint), dto.OrganizationBaseEndpoint);
                // Domain is the setup URL reduced to its root: a setup URL whose path is
                // /api/setup keeps its scheme and host and gets the path "/".
                SetUri(nameof(Domain), new Uri(url, "/").ToString());
                // Missing lists are stored as empty arrays, so readers of these preferences get an
                // empty collection rather than null.
                SetAndRaiseIfChanged(nameof(DocumentInformation), dto.DocumentInformation ?? Array.Empty<string>(), _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(EnabledFilters), dto.EnabledFilters ?? Array.Empty<string>(), _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(NumberOfOrganizationalLevels), dto.NumberOfOrganizationalLevels, _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(SelectAllLevelsForSync), dto.SelectAllLevelsForSync, _preferences.Get, _preferences.Set);
                // Zero or negative hours means no periodic sync and is stored as
                // TimeSpan.MaxValue; e.g. 6 gives a six-hour interval.
                SetAndRaiseIfChanged(nameof(SyncInterval),
                    dto.NumberOfHoursBetweenSync > 0 ? TimeSpan.FromHours(dto.NumberOfHoursBetweenSync) : TimeSpan.MaxValue,
                    _preferences.Get, _preferences.Set);
                // Blank tab slots are dropped before parsing, so a setup with only TabBar1,
                // TabBar3 and TabBar5 filled gives three tabs in that order.
                SetAndRaiseIfChanged(nameof(Tabs),
                    ParseTabsPreference(new[] { dto.TabBar1, dto.TabBar2, dto.TabBar3, dto.TabBar4, dto.TabBar5 }.Where(t => !string.IsNullOrWhiteSpace(t))),
                    _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(UseApproval), dto.UseApproval, _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(UseEmergency), dto.UseEmergency, _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(UsePrivateNotes), dto.UsePrivateNotes, _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(UseReaderReceipt), dto.UseReaderReceipt, _preferences.Get, _preferences.Set);
                SetAndRaiseIfChanged(nameof(ValidVersions), dto.ValidVersions ?? Array.Empty<Version>(), _preferences.Get, _preferences.Set);

                // Written only after every field above was stored, so a failed load keeps the
                // earlier timestamp.
                _preferences.Set(LastAppSetupLoadTimeKey, DateTime.Now);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Loading the app setup from {Url} failed; keeping the stored setup.", url);
            }
        }

        /// <summary>
        /// Values that don't parse as absolute URIs, null included, are ignored rather than stored.
        /// </summary>
        private void SetUri(string key, string? value)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                SetAndRaiseIfChanged(key, uri, _preferences.Get, _preferences.Set);
            }
        }
    }
}
