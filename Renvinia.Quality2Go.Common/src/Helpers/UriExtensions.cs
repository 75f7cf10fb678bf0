/*
 * Builds variants of a Uri: a query appended or replaced, an https scheme, or a path resolved
 * against the base.
 */
using System;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class UriExtensions
    {
        public static Uri AddQuery(this Uri uri, string query)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            UriBuilder builder = new UriBuilder(uri);

            // UriBuilder.Query keeps its leading question mark. So '?a=1' plus 'b=2' gives
            // '?a=1&b=2', which the loop strips to 'a=1&b=2'. With an empty existing query the
            // result is '&b=2', stripped to 'b=2'.
            string newQuery = builder.Query + '&' + query;
            while (newQuery.StartsWith("?") || newQuery.StartsWith("&"))
            {
                newQuery = newQuery.Substring(1);
            }

            builder.Query = newQuery;
            return builder.Uri;
        }

        public static Uri AsHttps(this Uri uri)
        {
            if (uri == null)
                return null;

            if (uri.Scheme == Uri.UriSchemeHttps)
                return uri;

            // A default port, such as 80 for http, is reset to -1 so the https default applies; an
            // explicit port is kept.
            return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri;
        }

        public static Uri WithPath(this Uri uri, string path, bool ensureTrailingSlash = false)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (ensureTrailingSlash && !path.EndsWith("/"))
                path += "/";

            // This is standard relative resolution: unless the base path ends in a slash, its last
            // segment is replaced by the path.
            return new Uri(uri, path);
        }

        public static Uri WithQuery(this Uri uri, string query)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            return new UriBuilder(uri) { Query = query ?? string.Empty }.Uri;
        }
    }
}
