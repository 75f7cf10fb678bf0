/*
 * Builds request URIs for named backend endpoints. The base URI comes from the awaited app-setup
 * values, or for Login and ApproveBase from stored preferences under fixed keys. A missing or
 * blank base throws instead of producing a partial address. GetUri then optionally resolves a
 * relative path against the base, carries the base query over, and appends URL-encoded key/value
 * pairs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class DefaultUrlProvider : IUrlProvider
    {
        private readonly IAppSetupAccessor _appSetupAccessor;
        private readonly IPreferences _preferences;

        public DefaultUrlProvider(IAppSetupAccessor appSetupAccessor, IPreferences preferences)
        {
            _appSetupAccessor = appSetupAccessor ?? throw new ArgumentNullException(nameof(appSetupAccessor));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        }

        public async Task<Uri> GetAsync(BaseEndpoint baseEndpoint, string path = null,
            params (string key, object value)[] queryString)
        {
            var uri = await GetBaseUri(baseEndpoint).ConfigureAwait(false);

            // Guards against an endpoint that is not configured, so callers never get a URI built
            // on a null or empty base.
            if (uri == null || string.IsNullOrWhiteSpace(uri.ToString()))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(baseEndpoint),
                    $"Unable to find base URI for specified endpoint ({baseEndpoint}).");
            }

            return GetUri(uri, path, queryString);
        }

        private async Task<Uri> GetBaseUri(BaseEndpoint baseEndpoint)
        {
            switch (baseEndpoint)
            {
                case BaseEndpoint.Admin:
                    return await _appSetupAccessor.AdminBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Organization:
                    return await _appSetupAccessor.OrganizationBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Collection:
                    return await _appSetupAccessor.CollectionBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Document:
                    return await _appSetupAccessor.DocumentBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Graphics:
                    return await _appSetupAccessor.GraphicsBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Favorite:
                    return await _appSetupAccessor.FavoriteBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.MyPage:
                    return await _appSetupAccessor.MyPageBaseEndpoint.ConfigureAwait(false);
                case BaseEndpoint.Login:
                    // These two endpoints are read synchronously from preferences rather than
                    // awaited from app setup.
                    return _preferences.GetUri("LoginEndpoint");
                case BaseEndpoint.ApproveBase:
                    return _preferences.GetUri("ApproveBaseEndpoint");
                case BaseEndpoint.Domain:
                    return await _appSetupAccessor.Domain.ConfigureAwait(false);
                default:
                    // Enum values with no case, such as casts of undefined integers, throw here.
                    throw new ArgumentOutOfRangeException(nameof(baseEndpoint), baseEndpoint, null);
            }
        }

        private Uri GetUri(Uri baseUri, string path = null,
            params (string key, object value)[] queryString)
        {
            var uriResult = baseUri;

            if (path != null)
            {
                uriResult = new Uri(baseUri, path)
                    .WithQuery(baseUri.Query);
            }

            // Keys and values are encoded separately and joined with '&', values formatted through
            // interpolation (null becomes empty); for ("q", "a b") and ("n", 2) the text passed on
            // is q=a+b&n=2.
            if (queryString.Any())
            {
                uriResult = uriResult.AddQuery(
                    string.Join("&", queryString.Select(p =>
                        $"{HttpUtility.UrlEncode(p.key)}={HttpUtility.UrlEncode($"{p.value}")}")));
            }

            return uriResult;
        }
    }
}
