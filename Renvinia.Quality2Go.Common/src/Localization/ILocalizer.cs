/*
 * Read-only indexer returns a string for a key; an omitted culture argument arrives as null.
 */
using System;
using System.Globalization;

namespace Renvinia.Quality2Go.Common.Localization
{
    public interface ILocalizer
    {
        String this[String key, CultureInfo language = null] { get; }
    }
}
