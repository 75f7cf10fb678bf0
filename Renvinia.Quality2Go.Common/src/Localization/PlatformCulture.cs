using System;

namespace Renvinia.Quality2Go.Common.Localization
{
    /// <summary>
    /// A platform culture name split into its parts: "gsw-FR" (or "gsw_FR") has the language code "gsw".
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            if (string.IsNullOrEmpty(platformCultureString))
                throw new ArgumentException("Expected a culture name.", nameof(platformCultureString));

            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; }
    }
}
