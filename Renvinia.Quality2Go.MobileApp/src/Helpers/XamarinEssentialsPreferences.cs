/*
 * Stores typed settings in Xamarin.Essentials Preferences, either in the default store or, through
 * WithSharedName, in a named one. Each Set and Clear is published as a key/value pair on a
 * per-instance subject. Types the platform store lacks are kept as text: TimeSpan and Uri through
 * ToString and parsed back, string collections comma-joined. A scoped instance has its own
 * subject, so its changes never reach subscribers of the instance that created it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public class XamarinEssentialsPreferences : IPreferences, IScopedPreferences
    {
        private readonly string? _sharedName = null;
        private readonly Subject<KeyValuePair<string, object?>> _changes = new();

        public XamarinEssentialsPreferences()
        {
        }

        /// <summary>
        /// Only WithSharedName reaches this constructor, and a null, empty or blank name throws, so
        /// a scoped instance always has a real store name.
        /// </summary>
        private XamarinEssentialsPreferences(string sharedName)
        {
            if (string.IsNullOrWhiteSpace(sharedName))
                throw new ArgumentNullException(nameof(sharedName));

            _sharedName = sharedName;
        }

        public void Clear()
        {
            global::Xamarin.Essentials.Preferences.Clear(_sharedName);
            // The key "*" with a null value tells subscribers that every key in this store was
            // removed.
            _changes.OnNext(new KeyValuePair<string, object?>("*", null));
        }

        /// <summary>
        /// The subject is handed out directly, so subscribers see only changes made after they
        /// subscribe, delivered on the thread that made them.
        /// </summary>
        public IObservable<KeyValuePair<string, object?>> ConnectPreferencesChanged() => _changes;

        public bool ContainsKey(string key) => global::Xamarin.Essentials.Preferences.ContainsKey(key, _sharedName);

        public string Get(string key, string defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public bool Get(string key, bool defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public int Get(string key, int defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public double Get(string key, double defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public float Get(string key, float defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public long Get(string key, long defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        public DateTime Get(string key, DateTime defaultValue) => global::Xamarin.Essentials.Preferences.Get(key, defaultValue, _sharedName);

        /// <summary>
        /// Missing or unparsable text falls back to the default. The stored form is
        /// TimeSpan.ToString, for example 01:30:00 for ninety minutes.
        /// </summary>
        public TimeSpan Get(string key, TimeSpan defaultValue) =>
            TimeSpan.TryParse(global::Xamarin.Essentials.Preferences.Get(key, null, _sharedName), out var result) ? result : defaultValue;

        public Uri Get(string key, Uri defaultValue) => Uri.TryCreate(global::Xamarin.Essentials.Preferences.Get(key, null, _sharedName), UriKind.RelativeOrAbsolute, out var result) ? result : defaultValue;

        /// <summary>
        /// An empty stored string reads as an empty collection, not the default, and "a,b" reads as
        /// ["a","b"]. Only a missing key returns defaultValue.
        /// </summary>
        public IReadOnlyCollection<string> Get(string key, IReadOnlyCollection<string> defaultValue) =>
            global::Xamarin.Essentials.Preferences.Get(key, null, _sharedName) is { } stored
                ? (stored.Length == 0 ? Array.Empty<string>() : stored.Split(',').ToArray())
                : defaultValue;

        /// <summary>
        /// Unlike Set and Clear, Remove publishes nothing on the change stream.
        /// </summary>
        public void Remove(string key) => global::Xamarin.Essentials.Preferences.Remove(key, _sharedName);

        public void Set(string key, string value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(k, v, _sharedName));

        public void Set(string key, bool value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, int value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, double value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, float value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, long value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, DateTime value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value, _sharedName));

        public void Set(string key, TimeSpan value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value.ToString(), _sharedName));

        public void Set(string key, Uri value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value.ToString(), _sharedName));

        /// <summary>
        /// Items are joined with a comma between each pair, so ["a","b","c"] becomes "a,b,c". An
        /// empty collection becomes "", which Get reads back as an empty array.
        /// </summary>
        public void Set(string key, IReadOnlyCollection<string> value) => SetRaw(key, value, (k, v) => global::Xamarin.Essentials.Preferences.Set(key, value.Aggregate("", (soFar, current) => soFar == "" ? current : soFar + "," + current), _sharedName));

        public IScopedPreferences WithSharedName(string sharedName) => new XamarinEssentialsPreferences(sharedName);

        /// <summary>
        /// The store is written before the change is published, so a subscriber that reads the key
        /// back gets the new value.
        /// </summary>
        private void SetRaw<TValue>(string key, TValue value, Action<string, TValue> action)
        {
            action(key, value);
            _changes.OnNext(new KeyValuePair<string, object?>(key, value));
        }
    }
}
