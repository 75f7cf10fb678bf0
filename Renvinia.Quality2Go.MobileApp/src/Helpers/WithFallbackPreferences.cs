/*
 * Layers two preference stores: reads prefer the primary store, then the secondary, then the
 * caller's default. Writes, removals and Clear touch only the primary store. Change notifications
 * from both stores are merged into one stream. WithSharedName scopes both stores the same way and
 * builds a new wrapper around the results.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public class WithFallbackPreferences : IPreferences, IScopedPreferences
    {
        private readonly IScopedPreferences _primary;
        private readonly IScopedPreferences _secondary;

        public WithFallbackPreferences(IScopedPreferences primaryPreferences, IScopedPreferences secondaryPreferences)
        {
            _primary = primaryPreferences;
            _secondary = secondaryPreferences;
        }

        /// <summary>
        /// Only the primary store is cleared, so values from the secondary store show through again
        /// on later reads.
        /// </summary>
        public void Clear() => _primary.Clear();

        /// <summary>
        /// Subscribers receive changes from either store, in the order the two streams emit them.
        /// </summary>
        public IObservable<KeyValuePair<string, object>> ConnectPreferencesChanged() =>
            Observable.Merge(_primary.ConnectPreferencesChanged(), _secondary.ConnectPreferencesChanged());

        /// <summary>
        /// True when either store holds the key.
        /// </summary>
        public bool ContainsKey(string key) => _primary.ContainsKey(key) || _secondary.ContainsKey(key);

        /// <summary>
        /// The secondary store is always queried first, and its result becomes the primary store's
        /// default. If the primary store lacks the key, the secondary's value wins; if both lack
        /// it, the caller's default comes back. This layering only works if the primary's Get
        /// returns the given default for a missing key.
        /// </summary>
        public string Get(string key, string defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public bool Get(string key, bool defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public int Get(string key, int defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public double Get(string key, double defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public float Get(string key, float defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public long Get(string key, long defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public DateTime Get(string key, DateTime defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public TimeSpan Get(string key, TimeSpan defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public Uri Get(string key, Uri defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        public IReadOnlyCollection<string> Get(string key, IReadOnlyCollection<string> defaultValue) => _primary.Get(key, _secondary.Get(key, defaultValue));

        /// <summary>
        /// After a remove, Get returns the secondary store's value, if it has one, rather than the
        /// caller's default.
        /// </summary>
        public void Remove(string key) => _primary.Remove(key);

        public void Set(string key, string value) => _primary.Set(key, value);

        public void Set(string key, bool value) => _primary.Set(key, value);

        public void Set(string key, int value) => _primary.Set(key, value);

        public void Set(string key, double value) => _primary.Set(key, value);

        public void Set(string key, float value) => _primary.Set(key, value);

        public void Set(string key, long value) => _primary.Set(key, value);

        public void Set(string key, DateTime value) => _primary.Set(key, value);

        public void Set(string key, TimeSpan value) => _primary.Set(key, value);

        public void Set(string key, Uri value) => _primary.Set(key, value);

        public void Set(string key, IReadOnlyCollection<string> value) => _primary.Set(key, value);

        public IScopedPreferences WithSharedName(string sharedName) =>
            new WithFallbackPreferences(((_primary as IPreferences)?.WithSharedName(sharedName) ?? EmptyPreferences.Instance), ((_secondary as IPreferences)?.WithSharedName(sharedName) ?? EmptyPreferences.Instance));
    }
}
