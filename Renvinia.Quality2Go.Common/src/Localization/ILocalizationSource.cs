/*
 * Resolves a string from a key and an explicitly passed CultureInfo.
 */
using System;
using System.Globalization;

namespace Renvinia.Quality2Go.Common.Localization
{
    public interface ILocalizationSource
    {
        string GetString(String key, CultureInfo cultureInfo);
    }
}
