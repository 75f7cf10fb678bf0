// Stand-in for Xamarin.Essentials Preferences and SecureStorage: key/value pairs kept in JSON files
// under $Q2G_DATA_DIR (else ~/.local/share/Quality2Go), one file per shared name, so they survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    internal static class JsonStore
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Dictionary<string, string>> Cache = new Dictionary<string, Dictionary<string, string>>();

        private static string PathOf(string fileName)
        {
            var dir = Environment.GetEnvironmentVariable("Q2G_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Quality2Go");
            Directory.CreateDirectory(dir);
            foreach (var c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');
            return Path.Combine(dir, fileName);
        }

        private static Dictionary<string, string> Load(string path)
        {
            if (!Cache.TryGetValue(path, out var values))
            {
                values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                Cache[path] = values;
            }
            return values;
        }

        private static void Save(string path, Dictionary<string, string> values, bool secret)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            if (secret && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, true);
        }

        public static string Get(string file, string key)
        {
            lock (Sync)
                return Load(PathOf(file)).TryGetValue(key, out var value) ? value : null;
        }

        public static bool Contains(string file, string key)
        {
            lock (Sync)
                return Load(PathOf(file)).ContainsKey(key);
        }

        public static void Set(string file, string key, string value, bool secret = false)
        {
            lock (Sync)
            {
                var path = PathOf(file);
                var values = Load(path);
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Save(path, values, secret);
            }
        }

        public static bool Remove(string file, string key, bool secret = false)
        {
            lock (Sync)
            {
                var path = PathOf(file);
                var values = Load(path);
                var removed = values.Remove(key);
                if (removed)
                    Save(path, values, secret);
                return removed;
            }
        }

        public static void Clear(string file, bool secret = false)
        {
            lock (Sync)
            {
                var path = PathOf(file);
                Load(path).Clear();
                Save(path, Cache[path], secret);
            }
        }
    }

    public static class Preferences
    {
        private static string FileOf(string sharedName) =>
            string.IsNullOrEmpty(sharedName) ? "Preferences.json" : "Preferences." + sharedName + ".json";

        private static T Read<T>(string key, T defaultValue, string sharedName, Func<string, (bool, T)> parse)
        {
            var raw = JsonStore.Get(FileOf(sharedName), key);
            if (raw == null)
                return defaultValue;
            var (ok, value) = parse(raw);
            return ok ? value : defaultValue;
        }

        private static void Write(string key, string value, string sharedName) => JsonStore.Set(FileOf(sharedName), key, value);

        public static bool ContainsKey(string key, string sharedName = null) => JsonStore.Contains(FileOf(sharedName), key);

        public static void Remove(string key, string sharedName = null) => JsonStore.Remove(FileOf(sharedName), key);

        public static void Clear(string sharedName = null) => JsonStore.Clear(FileOf(sharedName));

        public static string Get(string key, string defaultValue, string sharedName = null) =>
            JsonStore.Get(FileOf(sharedName), key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => (bool.TryParse(s, out var v), v));

        public static int Get(string key, int defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v), v));

        public static long Get(string key, long defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v), v));

        public static double Get(string key, double defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v), v));

        public static float Get(string key, float defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v), v));

        public static DateTime Get(string key, DateTime defaultValue, string sharedName = null) =>
            Read(key, defaultValue, sharedName, s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (true, DateTime.FromBinary(v)) : (false, default));

        public static void Set(string key, string value, string sharedName = null) => Write(key, value, sharedName);

        public static void Set(string key, bool value, string sharedName = null) => Write(key, value.ToString(), sharedName);

        public static void Set(string key, int value, string sharedName = null) => Write(key, value.ToString(CultureInfo.InvariantCulture), sharedName);

        public static void Set(string key, long value, string sharedName = null) => Write(key, value.ToString(CultureInfo.InvariantCulture), sharedName);

        public static void Set(string key, double value, string sharedName = null) => Write(key, value.ToString("R", CultureInfo.InvariantCulture), sharedName);

        public static void Set(string key, float value, string sharedName = null) => Write(key, value.ToString("R", CultureInfo.InvariantCulture), sharedName);

        public static void Set(string key, DateTime value, string sharedName = null) => Write(key, value.ToBinary().ToString(CultureInfo.InvariantCulture), sharedName);
    }

    /// <summary>
    /// Values sit in plain JSON, with only an owner read/write file mode set off Windows, whereas
    /// Xamarin.Essentials keeps them encrypted through the platform keychain or keystore.
    /// </summary>
    public static class SecureStorage
    {
        private const string FileName = "SecureStorage.json";

        public static Task<string> GetAsync(string key) => Task.FromResult(JsonStore.Get(FileName, key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            JsonStore.Set(FileName, key, value, true);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => JsonStore.Remove(FileName, key, true);

        public static void RemoveAll() => JsonStore.Clear(FileName, true);
    }
}
