// Stand-in for PCLAppConfig (not served by the package registry): ConfigurationManager.Initialise
// reads <appSettings><add key="" value=""/></appSettings> from an App.config XML stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PCLAppConfig
{
    public static class ConfigurationManager
    {
        public static AppSettings AppSettings { get; private set; }

        public static void Initialise(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var settings = new Dictionary<string, string>();
            var appSettings = XDocument.Load(stream).Root?.Element("appSettings");
            foreach (var add in appSettings?.Elements("add") ?? Enumerable.Empty<XElement>())
            {
                var key = (string)add.Attribute("key");
                if (key != null)
                    settings[key] = (string)add.Attribute("value");
            }
            AppSettings = new AppSettings(settings);
        }
    }

    public class AppSettings
    {
        private readonly IReadOnlyDictionary<string, string> _settings;

        internal AppSettings(IReadOnlyDictionary<string, string> settings) => _settings = settings;

        public string this[string key] => key != null && _settings.TryGetValue(key, out var value) ? value : null;
    }
}
