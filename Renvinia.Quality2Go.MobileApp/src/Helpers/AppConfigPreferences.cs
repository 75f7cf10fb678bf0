/*
 * Serves read-only settings from the appSettings of an App.config file embedded in this assembly,
 * loaded once through the lazily created Instance. Each typed Get reads the raw string for a key
 * and parses it, returning the caller's default when the key is missing or the text does not
 * parse. Every write method, Remove and Clear does nothing. The change stream never emits,
 * ContainsKey reports false and WithSharedName hands back this same object, so every scope reads
 * the same settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using Renvinia.Quality2Go.Common.Helpers;
using PCLAppConfig;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public class AppConfigPreferences : IPreferences, IScopedPreferences
    {
        /// <summary>
        /// Lazy in its default thread-safety mode runs Initialize once, even if several threads
        /// touch Instance first at the same moment.
        /// </summary>
        private static readonly Lazy<IPreferences> _instance = new Lazy<IPreferences>(Initialize);

        public static IPreferences Instance => _instance.Value;

        private static AppConfigPreferences Initialize()
        {
            var asm = typeof(AppConfigPreferences).GetTypeInfo().Assembly;
            // The configuration is loaded only if nothing has loaded it yet, so an earlier
            // Initialise call by other code is kept.
            if (ConfigurationManager.AppSettings == null)
            {
                // The resource name is the assembly's simple name plus ".App.config", so
                // App.config must be embedded at the project root under the default namespace.
                ConfigurationManager.Initialise(asm.GetManifestResourceStream(asm.GetName().Name + ".App.config"));
            }
            return new AppConfigPreferences();
        }

        public void Clear()
        {
        }

        public IObservable<KeyValuePair<string, object>> ConnectPreferencesChanged()
        {
            return Observable.Never<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// Returns false even for keys present in the config, so callers cannot use this to test
        /// for a setting before calling Get.
        /// </summary>
        public bool ContainsKey(string key) => false;

        public string Get(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            // A blank or whitespace-only value counts as missing, so a key set to "  " yields the
            // default.
            if (value == null || string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            return value;
        }

        public bool Get(string key, bool defaultValue)
        {
            // A missing key gives null, which bool.TryParse rejects, so absent and unparsable
            // values both fall back to the default.
            if (!bool.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public int Get(string key, int defaultValue)
        {
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public double Get(string key, double defaultValue)
        {
            if (!double.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public float Get(string key, float defaultValue)
        {
            if (!float.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public long Get(string key, long defaultValue)
        {
            if (!long.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public DateTime Get(string key, DateTime defaultValue)
        {
            if (!DateTime.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public TimeSpan Get(string key, TimeSpan defaultValue)
        {
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings[key], out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public Uri Get(string key, Uri defaultValue)
        {
            // RelativeOrAbsolute accepts relative text such as "api/items" as well as full URLs.
            if (!Uri.TryCreate(ConfigurationManager.AppSettings[key], UriKind.RelativeOrAbsolute, out var value))
            {
                return defaultValue;
            }
            return value;
        }

        public IReadOnlyCollection<string> Get(string key, IReadOnlyCollection<string> defaultValue)
        {
            var str = ConfigurationManager.AppSettings[key];
            // Entries are split on commas without trimming, and empty ones are dropped. For
            // example, "a,,b" gives ["a","b"] and "a, b" keeps " b". An empty string gives an
            // empty array rather than the default, because only a missing key returns null.
            var array = str == null
                ? null
                : str.Split(',').Where(value => !string.IsNullOrEmpty(value)).ToArray();
            return array ?? defaultValue;
        }

        /// <summary>
        /// These writers are explicit implementations, reachable only through an IScopedPreferences
        /// reference, and discard whatever they are given.
        /// </summary>
        void IScopedPreferences.Remove(string key)
        {
        }

        void IScopedPreferences.Set(string key, string value)
        {
        }

        void IScopedPreferences.Set(string key, bool value)
        {
        }

        void IScopedPreferences.Set(string key, int value)
        {
        }

        void IScopedPreferences.Set(string key, double value)
        {
        }

        void IScopedPreferences.Set(string key, float value)
        {
        }

        void IScopedPreferences.Set(string key, long value)
        {
        }

        void IScopedPreferences.Set(string key, DateTime value)
        {
        }

        void IScopedPreferences.Set(string key, TimeSpan value)
        {
        }

        void IScopedPreferences.Set(string key, Uri value)
        {
        }

        void IScopedPreferences.Set(string key, IReadOnlyCollection<string> value)
        {
        }

        /// <summary>
        /// Shared names are ignored: every scope is this same object over the same config.
        /// </summary>
        IScopedPreferences IPreferences.WithSharedName(string sharedName)
        {
            return this;
        }
    }
}
