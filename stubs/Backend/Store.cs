// Stand-in for the Quality2Go back end (not available): the read-only data folder and the state file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renvinia.Quality2Go.Backend
{
    /// <summary>Reads data/ on every call, so an edited file is served (and counted as changed) at once.</summary>
    internal sealed class DataFolder
    {
        public const string PublicDb = "q2g/docs.nsf";

        private readonly string _dir;

        public DataFolder(string dir) => _dir = dir;

        public string PathOf(string file) => Path.Combine(_dir, file);

        public JsonNode Read(string file) => JsonNode.Parse(File.ReadAllText(PathOf(file)))!;

        public string Text(string file) => File.ReadAllText(PathOf(file));

        public IEnumerable<JsonObject> List(string file, string? key = null) => Objects(key == null ? Read(file) : Read(file)[key]);

        /// <summary>Latest write time of the files, in Unix milliseconds like the app's "date" values.</summary>
        public long Changed(params string[] files) =>
            files.Max(f => new DateTimeOffset(File.GetLastWriteTimeUtc(PathOf(f))).ToUnixTimeMilliseconds());

        public JsonObject? Document(string id) => List("documents.json").FirstOrDefault(d => S(d, "id") == id);

        public IEnumerable<JsonObject> PublicDocuments() => List("documents.json").Where(d => S(d, "db") == PublicDb);

        public JsonObject? User(string name) => List("users.json").FirstOrDefault(u => Same(S(u, "username"), name));

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static IEnumerable<JsonObject> Objects(JsonNode? node) => (node as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        public static IEnumerable<string> Strings(JsonNode? node) => (node as JsonArray)?.Select(v => v?.ToString() ?? "") ?? Enumerable.Empty<string>();

        /// <summary>A field as text: "" when missing, numbers as written.</summary>
        public static string S(JsonNode? node, string key) =>
            node?[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";

        /// <summary>
        /// The app stores HTML and category trees as Base64 of gzip of ISO-8859-1 text; characters
        /// outside that set are sent as HTML character references.
        /// </summary>
        public static string Pack(string text)
        {
            var latin1 = string.Concat(text.EnumerateRunes().Select(r => r.Value > 0xFF ? $"&#{r.Value};" : r.ToString()));
            using var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
            {
                gzip.Write(Encoding.Latin1.GetBytes(latin1));
            }
            return Convert.ToBase64String(buffer.ToArray());
        }
    }

    /// <summary>
    /// What the app posted (favorites and notes per user, task results), kept in state.json and
    /// rewritten through a temporary file after each change.
    /// </summary>
    internal sealed class StateFile
    {
        private readonly JsonObject _root;

        public StateFile(string dir)
        {
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "state.json");
            _root = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject() : new JsonObject();
        }

        public string FilePath { get; }

        public T Read<T>(Func<JsonObject, T> read)
        {
            lock (_root)
            {
                return read(_root);
            }
        }

        public void Update(Action<JsonObject> update)
        {
            lock (_root)
            {
                update(_root);
                File.WriteAllText(FilePath + ".tmp", _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
        }

        /// <summary>The user's list of the given kind ("favorites", "notes"), first copied from users.json.</summary>
        public static JsonArray UserList(JsonObject root, DataFolder data, string kind, string user)
        {
            var lists = (JsonObject)(root[kind] ??= new JsonObject());
            return (JsonArray)(lists[user] ??= data.User(user)?[kind]?.DeepClone() ?? new JsonArray());
        }

        public static JsonArray Results(JsonObject root) => (JsonArray)(root["results"] ??= new JsonArray());
    }
}
