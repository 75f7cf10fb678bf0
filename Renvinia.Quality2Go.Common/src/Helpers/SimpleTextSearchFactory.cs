/*
 * Builds case-insensitive text filters. The search string is split on whitespace into words, and a
 * text matches only if it contains every one of those words somewhere within it. The generic
 * overloads apply the matcher to one or more strings taken from an item. The observable overloads
 * produce a new matcher for each search string that is emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class SimpleTextSearchFactory
    {
        public static Func<string, bool> CreateMatcher(string searchString)
        {
            // A blank search matches everything, including null text.
            if (string.IsNullOrWhiteSpace(searchString))
            {
                return _ => true;
            }
            var searchParts = Tokenize(searchString);

            bool Matcher(string c)
            {
                // Null text is treated as empty, which only a blank search can match. For example,
                // "red car" matches "Car is RED" because both words are found in it.
                c = (c ?? "").ToLowerInvariant();
                if (searchParts.All(sp => Contains(c, sp)))
                {
                    return true;
                }
                return false;
            }

            return Matcher;

        }

        public static Func<T, bool> CreateMatcher<T>(string searchString, Func<T, IEnumerable<string>> selector)
        {
            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }
            var matcher = CreateMatcher(searchString);
            // An item matches if any single selected string contains all the words. Words are not
            // combined across strings, so "red car" fails for the strings ["red", "car"].
            return o => string.IsNullOrWhiteSpace(searchString) || selector(o).Any(matcher);
        }

        public static Func<T, bool> CreateMatcher<T>(string searchString, Func<T, string> selector)
        {
            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }
            return CreateMatcher<T>(searchString, o =>
            {
                var c = selector(o);
                // Blank strings are dropped, so an item whose text is blank matches only a blank
                // search.
                return string.IsNullOrWhiteSpace(c) ? Enumerable.Empty<string>() : new[]
                {
                    c,
                };
            });
        }

        public static IObservable<Func<T, bool>> CreateMatcher<T>(IObservable<string> searchString, Func<T, IEnumerable<string>> selector)
        {
            if (searchString == null)
            {
                throw new ArgumentNullException(nameof(searchString));
            }
            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }

            return searchString.Select(s => CreateMatcher<T>(s, selector));
        }

        public static IObservable<Func<T, bool>> CreateMatcher<T>(IObservable<string> searchString, Func<T, string> selector)
        {
            if (searchString == null)
            {
                throw new ArgumentNullException(nameof(searchString));
            }
            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }

            return searchString.Select(s => CreateMatcher<T>(s, selector));
        }

        private static bool Contains(string container, string containee)
        {
            // Both sides were already lowercased with the invariant culture; this comparison
            // additionally ignores case under the current culture.
            if (container.IndexOf(containee, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                return true;
            }
            return false;
        }

        private static string[] Tokenize(string v)
        {
            // Splits only on space, tab, CR and LF and drops empty pieces, so repeated spaces
            // produce no empty words.
            return (v ?? "").ToLowerInvariant().Split(new[]
            {
                ' ',
                '\n',
                '\t',
                '\r',
            }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
