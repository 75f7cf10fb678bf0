/*
 * Implements IScopedPreferences with no storage behind it: every Get overload returns the caller's
 * default, ContainsKey reports false, and Set, Remove and Clear do nothing. Code written against
 * the preferences interface can therefore run where nothing should be kept, and one shared
 * Instance is enough because the class has no state.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    /// <summary>
    /// A store that holds nothing: every read gives the default and writes are dropped.
    /// </summary>
    public class EmptyPreferences : IScopedPreferences
    {
        /// <summary>
        /// Held as the interface type, so callers see only IScopedPreferences members; sharing one
        /// object cannot leak anything between users since there is no field to change.
        /// </summary>
        public static readonly IScopedPreferences Instance = new EmptyPreferences();

        public void Clear()
        {
        }

        /// <summary>
        /// Observable.Never neither emits nor completes, so subscribers wait for change
        /// notifications that can never come, which matches every write being dropped.
        /// </summary>
        public IObservable<KeyValuePair<string, object>> ConnectPreferencesChanged() => Observable.Never<KeyValuePair<string, object>>();

        public bool ContainsKey(string key) => false;

        /// <summary>
        /// Because nothing is stored, a Get right after a Set on the same key still returns
        /// defaultValue; e.g. Set("k", 5) then Get("k", 0) gives 0.
        /// </summary>
        public string Get(string key, string defaultValue) => defaultValue;

        public bool Get(string key, bool defaultValue) => defaultValue;

        public int Get(string key, int defaultValue) => defaultValue;

        public double Get(string key, double defaultValue) => defaultValue;

        public float Get(string key, float defaultValue) => defaultValue;

        public long Get(string key, long defaultValue) => defaultValue;

        public DateTime Get(string key, DateTime defaultValue) => defaultValue;

        public TimeSpan Get(string key, TimeSpan defaultValue) => defaultValue;

        public Uri Get(string key, Uri defaultValue) => defaultValue;

        public IReadOnlyCollection<string> Get(string key, IReadOnlyCollection<string> defaultValue) => defaultValue;

        public void Remove(string key)
        {
        }

        public void Set(string key, string value)
        {
        }

        public void Set(string key, bool value)
        {
        }

        public void Set(string key, int value)
        {
        }

        public void Set(string key, double value)
        {
        }

        public void Set(string key, float value)
        {
        }

        public void Set(string key, long value)
        {
        }

        public void Set(string key, DateTime value)
        {
        }

        public void Set(string key, TimeSpan value)
        {
        }

        public void Set(string key, Uri value)
        {
        }

        public void Set(string key, IReadOnlyCollection<string> value)
        {
        }
    }
}
