using System;
using System.Globalization;
using Renvinia.Quality2Go.Common.Localization;

namespace Renvinia.Quality2Go.MobileApp.Droid.Services
{
    /// <summary>
    /// Maps the Android default locale to a .NET CultureInfo and keeps the result until the mapped
    /// locale name changes.
    /// </summary>
    public class AndroidCultureInfoManager : ICultureInfoManager
    {
        private CultureInfo _previousCultureInfo = CultureInfo.InvariantCulture; // Start with invariant culture
        private string _previousCultureName;

        public CultureInfo GetCurrentCultureInfo()
        {
            Java.Util.Locale androidCultureInfo = Java.Util.Locale.Default;

            // Java locale names use underscores, so "de_CH" becomes "de-CH" before mapping.
            string dotnetCultureName = AndroidToDotnetLanguage(androidCultureInfo.ToString().Replace("_", "-"));

            // The first call always parses, because the cached name starts as null.
            if (_previousCultureName != dotnetCultureName)
            {
                _previousCultureName = dotnetCultureName;
                _previousCultureInfo = ParseCultureInfo(dotnetCultureName);
            }

            return _previousCultureInfo;
        }

        /// <summary>
        /// Matches the exact, case-sensitive name. Names not listed pass through unchanged.
        /// </summary>
        private static string AndroidToDotnetLanguage(string androidLanguage)
        {
            var dotnetLanguage = androidLanguage;
            //certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    dotnetLanguage = "ms"; // "Malaysian" closest supported
                    break;
                case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET 
                    dotnetLanguage = "id-ID"; // correct code for .NET
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    dotnetLanguage = "de-CH"; // closest supported
                    break;
            }
            return dotnetLanguage;
        }

        private static CultureInfo ParseCultureInfo(string cultureName)
        {
            CultureInfo returnValue = null;

            try
            {
                returnValue = new CultureInfo(cultureName);
            }
            catch (CultureNotFoundException)
            {
                // Second attempt uses only the language part of the name, for example "gsw" from
                // "gsw-FR".
                try
                {
                    PlatformCulture platCulture = new PlatformCulture(cultureName);
                    string netLanguage = ToDotnetFallbackLanguage(platCulture);
                    returnValue = new CultureInfo(netLanguage);
                }
                catch (CultureNotFoundException)
                {
                    // If nothing works fallback to...NEUTRAL LANGUAGE
                    returnValue = new CultureInfo("en"); //neutral English
                }
            }
            return returnValue;
        }

        private static string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            var dotnetLanguage = platCulture.LanguageCode; //use the first part of the identifier (two chars, usually);
            switch (platCulture.LanguageCode)
            {
                // Catches "gsw" variants other than "gsw-CH", which are not mapped earlier.
                case "gsw":
                    dotnetLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }

            return dotnetLanguage;
        }
    }
}
