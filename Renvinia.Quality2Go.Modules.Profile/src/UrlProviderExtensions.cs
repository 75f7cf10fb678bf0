/*
 * Gives IUrlProvider a shortcut that asks for a URL under the Favorite base endpoint, passing the
 * agent and any query pairs through unchanged.
 */
using System;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal static class UrlProviderExtensions
    {
        /// <summary>URL of an agent in the favourites (profile) database.</summary>
        public static Task<Uri> GetProfileAsync(this IUrlProvider urlProvider, string agent,
            params (string key, object value)[] queryString) =>
            urlProvider.GetAsync(BaseEndpoint.Favorite, agent, queryString);
    }
}
