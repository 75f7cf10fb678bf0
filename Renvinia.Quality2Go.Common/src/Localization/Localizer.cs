using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renvinia.Quality2Go.Common.Localization
{
    /// <summary>
    /// Asks each registered source in registration order and takes the first text found; a key
    /// no source knows is shown as the key itself.
    /// </summary>
    public class Localizer : ILocalizer
    {
        private readonly IReadOnlyList<ILocalizationSource> _sources;
        private readonly ICultureInfoManager _cultureInfoManager;

        public Localizer(IEnumerable<ILocalizationSource> sources, ICultureInfoManager cultureInfoManager)
        {
            _sources = sources?.ToList() ?? throw new ArgumentNullException(nameof(sources));
            _cultureInfoManager = cultureInfoManager ?? throw new ArgumentNullException(nameof(cultureInfoManager));
        }

        public string this[string key, CultureInfo language = null]
        {
            get
            {
                var culture = language ?? _cultureInfoManager.GetCurrentCultureInfo();
                return _sources
                    .Select(source => source.GetString(key, culture))
                    .FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? key;
            }
        }
    }
}
