/*
 * Holds small data-access helpers around SQLite. ContentValues is a string-keyed bag of column
 * values with a short, log-friendly ToString. DbNullResolvingDbDataReader wraps a reader so that
 * typed getters return a default value for database NULLs instead of failing.
 * IndisposableConnection wraps a SqliteConnection whose Close and Dispose do nothing. This lets
 * code that closes or disposes its connection work on a shared connection without shutting it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using static System.String;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    public class ContentValues : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _map;

        public ContentValues() { _map = new Dictionary<string, object>(); }

        /// <summary>
        /// Add and every Put use Dictionary.Add, so a key that is already present throws
        /// ArgumentException.
        /// </summary>
        public void Add(string key, object value) => _map.Add(key, value);

        /// <summary>
        /// A missing key throws KeyNotFoundException.
        /// </summary>
        public object Get(string key) => _map[key];

        /// <summary>
        /// Returns null when the stored value is null.
        /// </summary>
        public string GetAsString(string key) => _map[key]?.ToString();

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _map.GetEnumerator();

        public bool IsEmpty() => _map.Count == 0;

        public void Put(string key, string value) => _map.Add(key, value);

        public void Put(string key, byte value) => _map.Add(key, value);

        public void Put(string key, int value) => _map.Add(key, value);

        /// <summary>
        /// Throws on the first key already present, and the entries copied before it stay.
        /// </summary>
        public void PutAll(ContentValues other)
        {
            foreach (var keyValuePair in other._map)
                _map.Add(keyValuePair.Key, keyValuePair.Value);
        }

        public void Remove(string key) => _map.Remove(key);

        /// <summary>
        /// Example: keys a = "x" and b = 5 give "[[a: x], [b: 5]]". Each value is shortened by
        /// ConvertToString.
        /// </summary>
        public override string ToString() =>
            $@"[{Join(@", ", _map.Select(p => $@"[{p.Key}: {ConvertToString(p.Value)}]"))}]";

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Removes CR and LF, then keeps at most 20 characters. A null value becomes an empty
        /// string. Example: "line1\nline2" gives "line1line2".
        /// </summary>
        internal static string ConvertToString(object o) =>
            new string(
                $@"{o as string ?? $@"{o}"}"
                    .Where(c => c != '\n' && c != '\r')
                    .Take(20)
                    .ToArray());
    }

    /// <summary>
    /// Typed getters check IsDBNull first and return 0, false, null or the type's default for NULL.
    /// GetBytes and GetChars report 0 items read in that case.
    /// </summary>
    internal class DbNullResolvingDbDataReader : DbDataReader
    {
        private readonly DbDataReader _wrapee;

        public DbNullResolvingDbDataReader(DbDataReader wrapee) { _wrapee = wrapee; }

        public override int Depth => _wrapee.Depth;

        public override int FieldCount => _wrapee.FieldCount;

        public override bool HasRows => _wrapee.HasRows;

        public override bool IsClosed => _wrapee.IsClosed;

        public override int RecordsAffected => _wrapee.RecordsAffected;

        /// <summary>
        /// Indexers and GetValues pass values through unchanged, so a NULL still comes back as
        /// DBNull.Value there, unlike GetValue.
        /// </summary>
        public override object this[int ordinal] => _wrapee[ordinal];

        public override object this[string name] => _wrapee[name];

        public override bool GetBoolean(int ordinal) => !_wrapee.IsDBNull(ordinal) && _wrapee.GetBoolean(ordinal);

        public override byte GetByte(int ordinal) => _wrapee.IsDBNull(ordinal) ? (byte) 0 : _wrapee.GetByte(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

        public override char GetChar(int ordinal) => _wrapee.IsDBNull(ordinal) ? (char) 0 : _wrapee.GetChar(ordinal);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        public override string GetDataTypeName(int ordinal) => _wrapee.GetDataTypeName(ordinal);

        public override DateTime GetDateTime(int ordinal) => _wrapee.IsDBNull(ordinal) ? default : _wrapee.GetDateTime(ordinal);

        public override decimal GetDecimal(int ordinal) => _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetDecimal(ordinal);

        public override double GetDouble(int ordinal) => _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetDouble(ordinal);

        public override IEnumerator GetEnumerator() => _wrapee.GetEnumerator();

        public override Type GetFieldType(int ordinal) => _wrapee.GetFieldType(ordinal);

        public override float GetFloat(int ordinal) => _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetFloat(ordinal);

        public override Guid GetGuid(int ordinal) => _wrapee.IsDBNull(ordinal) ? default : _wrapee.GetGuid(ordinal);

        public override short GetInt16(int ordinal) => _wrapee.IsDBNull(ordinal) ? (short) 0 : _wrapee.GetInt16(ordinal);

        public override int GetInt32(int ordinal) => _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetInt32(ordinal);

        public override long GetInt64(int ordinal) => _wrapee.IsDBNull(ordinal) ? 0 : _wrapee.GetInt64(ordinal);

        public override string GetName(int ordinal) => _wrapee.GetName(ordinal);

        public override int GetOrdinal(string name) => _wrapee.GetOrdinal(name);

        public override string GetString(int ordinal) => _wrapee.IsDBNull(ordinal) ? null : _wrapee.GetString(ordinal);

        public override object GetValue(int ordinal) => _wrapee.IsDBNull(ordinal) ? null : _wrapee.GetValue(ordinal);

        public override int GetValues(object[] values) => _wrapee.GetValues(values);

        public override bool IsDBNull(int ordinal) => _wrapee.IsDBNull(ordinal);

        public override bool NextResult() => _wrapee.NextResult();

        public override bool Read() => _wrapee.Read();

        public override void Close() => _wrapee.Close();

        /// <summary>
        /// Disposing the wrapper also disposes the wrapped reader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _wrapee.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Commands and transactions come from the wrapped connection, so they run on it directly.
    /// </summary>
    internal class IndisposableConnection : DbConnection
    {
        private readonly DbConnection _wrapee;

        public IndisposableConnection(SqliteConnection wrapee)
        {
            _wrapee = wrapee ?? throw new ArgumentNullException(nameof(wrapee));
        }

        public override string ConnectionString
        {
            get => _wrapee.ConnectionString;
            set => _wrapee.ConnectionString = value;
        }

        public override string Database => _wrapee.Database;

        public override string DataSource => _wrapee.DataSource;

        public override string ServerVersion => _wrapee.ServerVersion;

        public override ConnectionState State => _wrapee.State;

        public override void ChangeDatabase(string databaseName) => _wrapee.ChangeDatabase(databaseName);

        /// <summary>
        /// Closing does nothing, so the wrapped connection stays open.
        /// </summary>
        public override void Close() { }

        public override void Open() => _wrapee.Open();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            _wrapee.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => _wrapee.CreateCommand();

        /// <summary>
        /// Disposing does nothing, so a using block around this wrapper leaves the wrapped
        /// connection open and usable.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }
}
