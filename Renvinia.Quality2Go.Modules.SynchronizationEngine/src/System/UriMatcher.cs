using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    /// <summary>
    /// Maps content URIs (authority plus path) to route codes. In a path pattern "*" matches any one
    /// segment and "#" a segment of digits; a URI that fits no route gives the code passed in.
    /// </summary>
    internal class UriMatcher
    {
        private readonly int _noMatchCode;
        private readonly List<(string Authority, string[] Segments, int Code)> _routes = new();

        public UriMatcher(int noMatchCode)
        {
            _noMatchCode = noMatchCode;
        }

        public void addURI(string authority, string path, int code) =>
            _routes.Add((authority, Split(path), code));

        public int match(Uri uri)
        {
            // Uri lower-cases the host, so authorities are compared without case.
            var segments = Split(uri.AbsolutePath).Select(Uri.UnescapeDataString).ToArray();
            foreach (var (authority, pattern, code) in _routes)
            {
                if (string.Equals(authority, uri.Authority, StringComparison.OrdinalIgnoreCase)
                    && pattern.Length == segments.Length
                    && pattern.Zip(segments, Matches).All(m => m))
                {
                    return code;
                }
            }

            return _noMatchCode;
        }

        private static bool Matches(string pattern, string segment) =>
            pattern == "*" || pattern == "#" && segment.Length > 0 && segment.All(char.IsDigit) || pattern == segment;

        private static string[] Split(string path) =>
            (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
    }
}
