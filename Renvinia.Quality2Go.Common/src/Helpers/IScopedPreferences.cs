using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// One preference store: typed reads with a default, typed writes, and a stream of the keys
    /// written (the key "*" after Clear).
    /// </summary>
    public interface IScopedPreferences
    {
        void Clear();

        IObservable<KeyValuePair<string, object>> ConnectPreferencesChanged();

        bool ContainsKey(string key);

        string Get(string key, string defaultValue);

        bool Get(string key, bool defaultValue);

        int Get(string key, int defaultValue);

        double Get(string key, double defaultValue);

        float Get(string key, float defaultValue);

        long Get(string key, long defaultValue);

        DateTime Get(string key, DateTime defaultValue);

        TimeSpan Get(string key, TimeSpan defaultValue);

        Uri Get(string key, Uri defaultValue);

        IReadOnlyCollection<string> Get(string key, IReadOnlyCollection<string> defaultValue);

        void Remove(string key);

        void Set(string key, string value);

        void Set(string key, bool value);

        void Set(string key, int value);

        void Set(string key, double value);

        void Set(string key, float value);

        void Set(string key, long value);

        void Set(string key, DateTime value);

        void Set(string key, TimeSpan value);

        void Set(string key, Uri value);

        void Set(string key, IReadOnlyCollection<string> value);
    }
}
