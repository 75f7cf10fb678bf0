/*
 * Typed read helpers over IScopedPreferences. Each GetX method rejects null preferences and then
 * calls the matching Get overload with a caller-chosen default. ConnectPreference turns the
 * preferences' change stream into a stream of one key's value. It reads the value again whenever
 * that key or the "*" key changes, and GetValue picks the Get overload that matches T.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class ScopedPreferencesExtensions
    {
        /// <summary>
        /// As in every getter here, only preferences is checked. The key is passed to Get
        /// unchanged.
        /// </summary>
        public static bool GetBool(this IScopedPreferences preferences, string key, bool defaultValue = false)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static DateTime GetDateTime(this IScopedPreferences preferences, string key, DateTime defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static double GetDouble(this IScopedPreferences preferences, string key, double defaultValue = 0.0)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static float GetFloat(this IScopedPreferences preferences, string key, float defaultValue = 0.0F)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static int GetInt(this IScopedPreferences preferences, string key, int defaultValue = 0)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static long GetLong(this IScopedPreferences preferences, string key, long defaultValue = 0)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static string GetString(this IScopedPreferences preferences, string key, string defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static TimeSpan GetTimeSpan(this IScopedPreferences preferences, string key, TimeSpan defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static Uri GetUri(this IScopedPreferences preferences, string key, Uri defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        public static IReadOnlyCollection<string> GetStrings(this IScopedPreferences preferences, string key, IReadOnlyCollection<string> defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.Get(key, defaultValue);
        }

        /// <summary>
        /// The current value, then the value again after each write of the key or Clear.
        /// </summary>
        public static IObservable<T> ConnectPreference<T>(this IScopedPreferences preferences, string key, T defaultValue = default)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            // A change keyed "*" counts as touching every key, so it also causes a fresh read.
            // StartWith supplies one read at subscription, before any change arrives. Each
            // matching change reads the value again and emits it even if it is unchanged, because
            // no de-duplication is applied.
            return preferences.ConnectPreferencesChanged()
                .Where(change => change.Key == key || change.Key == "*")
                .Select(_ => key)
                .StartWith(key)
                .Select(_ => (T)GetValue(preferences, key, defaultValue));
        }

        /// <summary>
        /// Dispatches on the runtime type of defaultValue, so each value type reaches its own Get
        /// overload. For example, T = int with a default of 5 matches the int case and calls
        /// Get(key, 5). A null default carries no runtime type, so Uri and string are told apart by
        /// typeof(T), and every other T is passed on as IReadOnlyCollection&lt;string&gt;.
        /// </summary>
        private static object GetValue<T>(IScopedPreferences preferences, string key, T defaultValue) =>
            defaultValue switch
            {
                bool value => preferences.Get(key, value),
                int value => preferences.Get(key, value),
                double value => preferences.Get(key, value),
                float value => preferences.Get(key, value),
                long value => preferences.Get(key, value),
                DateTime value => preferences.Get(key, value),
                TimeSpan value => preferences.Get(key, value),
                _ when typeof(T) == typeof(Uri) => preferences.Get(key, (Uri)(object)defaultValue),
                _ when typeof(T) == typeof(string) => preferences.Get(key, (string)(object)defaultValue),
                _ => preferences.Get(key, (IReadOnlyCollection<string>)defaultValue)
            };
    }
}
