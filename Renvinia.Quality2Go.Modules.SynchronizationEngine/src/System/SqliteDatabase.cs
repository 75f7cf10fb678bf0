/*
 * Wraps a SQLite database file, by default in the local application data folder, behind async
 * helpers that run ad-hoc SQL, parameterized queries, deletes, updates and upserts, and that run
 * work in a transaction. Calls without a transaction open their own connection after waiting on a
 * shared lock task, which DeleteAndInitializeNewDatabaseAsync replaces while it moves to a new
 * numbered file. Calls that pass a transaction reuse its connection and skip that wait. After such
 * a move, waiting ExecSql, Update and Upsert calls throw DatabaseReincarnatedException, while
 * queries, deletes and transactions continue against the new file. Schema creation builds fixed
 * base tables, then applies each listed migration once and records its id in a migration table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    /// <summary>
    /// Holds a connection string rather than an open connection; each operation outside a
    /// transaction opens and disposes its own connection, so one instance can serve concurrent
    /// callers.
    /// </summary>
    internal class SqliteDatabase
    {
        /// <summary>
        /// Folder that FindDefaultDatabasePath searches and CreateDatabaseFileName builds names in;
        /// it is read once, when the type is first used.
        /// </summary>
        private static readonly string _defaultDatabasePath =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Captures the first run of digits in a file name, which DetermineIncarnation reads as the
        /// incarnation number.
        /// </summary>
        private static readonly Regex _regexExtractIncarnation =
            new Regex(@"(?<incarnation>\d+)", RegexOptions.Compiled);
        private readonly ILogger _logger;
        /// <summary>
        /// Count of operations between StartOperationAsync and disposal of the handle it returns;
        /// it is changed only through Interlocked.
        /// </summary>
        private int _activeOperations;
        private string _connectionString;
        /// <summary>
        /// Incarnation of the current file, raised by DeleteAndInitializeNewDatabaseAsync and
        /// compared by StartOperationAsync before and after its wait; volatile so that comparison
        /// sees writes made on other threads.
        /// </summary>
        private volatile int _databaseIncarnation;

        /// <summary>
        /// Reads and writes the Data Source part of the connection string; setting it keeps the
        /// other keywords and derives the incarnation again from the new file name.
        /// </summary>
        private string DatabasePath
        {
            get => new SqliteConnectionStringBuilder(_connectionString).DataSource;
            set
            {
                _connectionString =
                    new SqliteConnectionStringBuilder(_connectionString) {DataSource = value}.ConnectionString;
                _databaseIncarnation = DetermineIncarnation(value);
            }
        }

        /// <summary>
        /// Task that new operations await before they start; it begins completed, so operations run
        /// at once until a reincarnation swaps in an unfinished task.
        /// </summary>
        private Task _lockTask = Task.CompletedTask;

        /// <summary>
        /// A null path picks the most recently accessed existing .sqlite file, or else
        /// appdata0.sqlite; the path setter then derives the incarnation, e.g. 0 for
        /// appdata0.sqlite.
        /// </summary>
        public SqliteDatabase(ILogger logger, string databasePath)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            DatabasePath = databasePath ?? FindDefaultDatabasePath();
        }

        public SqliteDatabase(ILogger logger) : this(logger, null)
        {
        }

        /// <summary>
        /// Moves the instance to a fresh file named after the next incarnation and builds its
        /// schema there while new operations wait. Reincarnations queue behind each other: each
        /// takes the current lock task as its predecessor, installs its own unfinished one, and
        /// awaits the predecessor before it starts.
        /// </summary>
        public async Task DeleteAndInitializeNewDatabaseAsync()
        {
            var lockTaskCompletionSource = new TaskCompletionSource<Unit>();

            // Captured before _lockTask is replaced, so this call waits on the previous holder
            // rather than on its own task.
            var localLockTask = _lockTask;

            _lockTask = lockTaskCompletionSource.Task;

            await localLockTask.ConfigureAwait(false);

            try
            {
                // E.g. incarnation 2 becomes 3 and the path becomes appdata3.sqlite in the default
                // folder, even if the instance was built with a path elsewhere; the setter parses
                // 3 back from that name.
                _databaseIncarnation++;

                DatabasePath = CreateDatabaseFileName(_databaseIncarnation);

                // A second instance on the new file builds the schema, as this one's operations wait
                // on the lock held here.
                await InitializeAsync(new SqliteDatabase(_logger, DatabasePath)).ConfigureAwait(false);
            }
            finally
            {
                // Set in finally so waiting operations are released even when schema creation
                // throws; once released they use the new path.
                lockTaskCompletionSource.SetResult(Unit.Default);
            }
        }

        /// <summary>
        /// Runs a statement with no parameters and discards its result. With a transaction it runs
        /// on that transaction's connection; without one it uses a new connection and throws
        /// DatabaseReincarnatedException if the file changed while it waited.
        /// </summary>
        public async Task ExecSql(string sql, SqliteTransaction transaction = null)
        {
            _logger.Verbose(nameof(ExecSql) + "({Sql}, {Transaction})", sql, transaction);

            using (await StartOperationAsync(transaction, true).ConfigureAwait(false))
            {
                await using var connection = await GetOrCreateConnection(transaction).ConfigureAwait(false);
                await using var command = connection.CreateCommand();

                command.CommandType = CommandType.Text;
                command.CommandText = sql;

                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs a query, hands the open reader to handler and returns what handler returns. The
        /// reader, command and connection are disposed once handler's task completes, so handler
        /// must finish reading before it returns.
        /// </summary>
        public async Task<T> ExecuteWithReader<T>(string sql, object[] selectionArgs, Func<DbDataReader, Task<T>> handler,
                                                  SqliteTransaction transaction = null)
        {
            _logger.Verbose(nameof(ExecuteWithReader) + "({Sql}, {SelectionArgs}, {Handler}, {Transaction})", sql,
                            selectionArgs, handler, transaction);
            if (sql == null) throw new ArgumentNullException(nameof(sql));
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            using (await StartOperationAsync(transaction, false).ConfigureAwait(false))
            {
                var whereParameters = new Dictionary<string, object>();
                // With null selectionArgs any '?' stays in the SQL as written. Otherwise there
                // must be at least one argument per '?', taken in order; too few throws
                // IndexOutOfRangeException, and extra ones are ignored.
                if (selectionArgs != null)
                {
                    var pos = sql.IndexOf("?", StringComparison.Ordinal);
                    var paramIndex = 0;
                    while (pos > -1)
                    {
                        // E.g. "a = ? AND b = ?" with {1, 2} becomes "a = @<hex1> AND b =
                        // @<hex2>", each name a new 32-hex-digit GUID, so generated names never
                        // collide. Searching again from the start works because each replaced '?'
                        // is gone.
                        var normalizedGuid = $"{Guid.NewGuid():N}";
                        sql = sql.Substring(0, pos) + "@" + normalizedGuid + sql.Substring(pos + 1);
                        whereParameters.Add(normalizedGuid, selectionArgs[paramIndex]);
                        paramIndex++;
                        pos = sql.IndexOf("?", StringComparison.Ordinal);
                    }
                }

                await using var connection = await GetOrCreateConnection(transaction).ConfigureAwait(false);
                await using var command = connection.CreateCommand();

                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                foreach (var additionalWhereParam in whereParameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + additionalWhereParam.Key;
                    // Null arguments are bound as DBNull.Value, which SQLite stores and compares
                    // as NULL.
                    parameter.Value = additionalWhereParam.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                // The handler gets the reader wrapped in DbNullResolvingDbDataReader, not the raw
                // SqliteDataReader.
                return await handler(new DbNullResolvingDbDataReader(reader)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads every row through perRowHandler into a list in reader order, then passes the whole
        /// list to resultHandler; an empty result gives an empty list.
        /// </summary>
        public Task<TResult> ExecuteWithReader<TRow, TResult>(string sql, object[] selectionArgs, Func<DbDataReader, Task<TRow>> perRowHandler, Func<IReadOnlyList<TRow>, Task<TResult>> resultHandler, SqliteTransaction transaction = null)
        {
            return ExecuteWithReader(sql, selectionArgs, async r =>
                                         {
                                             var rows = new List<TRow>();
                                             while (await r.ReadAsync().ConfigureAwait(false))
                                             {
                                                 rows.Add(await perRowHandler(r).ConfigureAwait(false));
                                             }

                                             return await resultHandler(rows).ConfigureAwait(false);
                                         },
                                     transaction);
        }

        /// <summary>
        /// Synchronous form of the row-and-result overload; each handler's value is wrapped in a
        /// completed task.
        /// </summary>
        public Task<TResult> ExecuteWithReader<TRow, TResult>(string sql, object[] selectionArgs,
                                                              Func<DbDataReader, TRow> perRowHandler,
                                                              Func<IReadOnlyList<TRow>, TResult> resultHandler,
                                                              SqliteTransaction transaction = null)
        {
            return ExecuteWithReader(sql, selectionArgs,
                                     r => Task.FromResult(perRowHandler(r)),
                                     rows => Task.FromResult(resultHandler(rows)),
                                     transaction);
        }

        /// <summary>
        /// Passes null selection arguments, so any '?' in sql is left unbound.
        /// </summary>
        public Task<TResult> ExecuteWithReader<TRow, TResult>(string sql, Func<DbDataReader, TRow> perRowHandler, Func<IReadOnlyList<TRow>, TResult> resultHandler, SqliteTransaction transaction = null)
        {
            return ExecuteWithReader(sql, null,
                                     r => Task.FromResult(perRowHandler(r)),
                                     rows => Task.FromResult(resultHandler(rows)),
                                     transaction);
        }

        /// <summary>
        /// Creates the schema in this instance's own file and reports whether any migration ran;
        /// its statements wait on the lock like any call without a transaction.
        /// </summary>
        public Task<bool> InitializeAsync()
        {
            return InitializeAsync(this);
        }

        /// <summary>
        /// With an existingTransaction, runs action on it and leaves the commit to its owner.
        /// Otherwise opens a connection, begins a transaction, runs action and commits; if action
        /// throws, Commit is skipped and disposing the transaction rolls it back. Calls made inside
        /// action should pass the transaction so they share its connection and skip the lock wait.
        /// </summary>
        public async Task<T> RunInTransaction<T>(Func<SqliteTransaction, Task<T>> action, SqliteTransaction existingTransaction = null)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            using (await StartOperationAsync(existingTransaction, false).ConfigureAwait(false))
            {
                if (existingTransaction != null) return await action(existingTransaction).ConfigureAwait(false);

                await using var connection = await CreateNewConnection().ConfigureAwait(false);
                await connection.OpenAsync().ConfigureAwait(false);
                await using var transaction = connection.BeginTransaction();
                var result = await action(transaction).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Non-generic form; adapts action to the generic overload by returning Unit.Default.
        /// </summary>
        public Task RunInTransaction(Func<SqliteTransaction, Task> action, SqliteTransaction existingTransaction = null)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            return RunInTransaction(async tx =>
                                    {
                                        await action(tx).ConfigureAwait(false);
                                        return Unit.Default;
                                    },
                                    existingTransaction);
        }

        /// <summary>
        /// Deletes the rows of tableName that match selection and returns the number deleted; a
        /// null or blank selection adds no WHERE clause and so deletes every row. tableName must be
        /// a plain table name, as it goes into the SQL text as written.
        /// </summary>
        internal async Task<int> Delete(string tableName, string selection, object[]? selectionArgs, SqliteTransaction? transaction)
        {
            _logger.Verbose(nameof(Delete) + "({TableName}, {Selection}, {SelectionArgs}, {Transaction})",
                            tableName, selection, selectionArgs, transaction);
            using (await StartOperationAsync(transaction, false).ConfigureAwait(false))
            {
                var where = "";
                //This hoop-jumping with the where-parameters is because we want to support passing in arbitrary where-parameters that are identical to other statements, or even the same as other where-parameters in the same statement.
                var whereParameters = new Dictionary<string, object>();
                if (!string.IsNullOrWhiteSpace(selection))
                {
                    var pos = selection.IndexOf("?", StringComparison.Ordinal);
                    var paramIndex = 0;
                    while (pos > -1)
                    {
                        var normalizedGuid = $"{Guid.NewGuid():N}";
                        selection = selection.Substring(0, pos) + "@" + normalizedGuid + selection.Substring(pos + 1);
                        // selectionArgs must be non-null and hold one value per '?' whenever
                        // selection contains any.
                        whereParameters.Add(normalizedGuid, selectionArgs[paramIndex]);
                        paramIndex++;
                        pos = selection.IndexOf("?", StringComparison.Ordinal);
                    }

                    where += " WHERE " + selection;
                }

                await using var connection = await GetOrCreateConnection(transaction).ConfigureAwait(false);
                await using var command = connection.CreateCommand();

                command.CommandType = CommandType.Text;
                // E.g. table "document" and selection "_id = ?" give "DELETE FROM document  WHERE
                // _id = @<hex>"; the doubled space does not matter to SQLite.
                command.CommandText = "DELETE FROM " + tableName + " " + where;
                foreach (var additionalWhereParam in whereParameters)
                {
                    command.Parameters.Add(new SqliteParameter("@" + additionalWhereParam.Key, additionalWhereParam.Value ?? DBNull.Value));
                }

                return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sets each column in data on the rows that match selection and returns the number
        /// changed; throws DatabaseReincarnatedException if the file changed while it waited. data
        /// must hold at least one column, or the SET clause is empty and the statement fails.
        /// </summary>
        internal async Task<int> Update(string tableName, ContentValues data, string selection, object[]? selectionArgs, SqliteTransaction? transaction)
        {
            _logger.Verbose(nameof(Update) + "({TableName}, {Data}, {Selection}, {SelectionArgs}, {Transaction})",
                            tableName, data, selection, selectionArgs, transaction);
            using (await StartOperationAsync(transaction, true).ConfigureAwait(false))
            {
                // E.g. data {name, status} gives "name=@setname, status=@setstatus"; the "set"
                // prefix keeps these names apart from the GUID-named WHERE parameters.
                var updates = string.Join(", ", data.Select(v => v.Key + "=@set" + v.Key));
                var where = "";
                //This hoop-jumping with the where-parameters is because we want to support passing in arbitrary where-parameters that are identical to other statements, or even the same as other where-parameters in the same statement.
                var whereParameters = new Dictionary<string, object>();

                if (!string.IsNullOrWhiteSpace(selection))
                {
                    var pos = selection.IndexOf("?", StringComparison.Ordinal);
                    var paramIndex = 0;
                    while (pos > -1)
                    {
                        var normalizedGuid = $"{Guid.NewGuid():N}";
                        selection = selection.Substring(0, pos) + "@" + normalizedGuid + selection.Substring(pos + 1);
                        whereParameters.Add(normalizedGuid, selectionArgs[paramIndex]);
                        paramIndex++;
                        pos = selection.IndexOf("?", StringComparison.Ordinal);
                    }

                    where += " WHERE " + selection;
                }

                await using var connection = await GetOrCreateConnection(transaction).ConfigureAwait(false);
                await using var command = connection.CreateCommand();

                command.CommandType = CommandType.Text;
                // E.g. "UPDATE document SET name=@setname WHERE _id = @<hex>"; where already
                // starts with a space, so none is added here.
                command.CommandText = "UPDATE " + tableName + " SET " + updates + where;
                foreach (var updateValue in data)
                {
                    command.Parameters.Add(new SqliteParameter("@set" + updateValue.Key, updateValue.Value ?? DBNull.Value));
                }
                foreach (var additionalWhereParam in whereParameters)
                {
                    command.Parameters.Add(new SqliteParameter("@" + additionalWhereParam.Key, additionalWhereParam.Value ?? DBNull.Value));
                }

                return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Inserts a row, or, when a row with the same idColumnName value exists, updates every
        /// other column given in data; it then returns last_insert_rowid() from the same
        /// connection. data must hold at least one column besides idColumnName, or the UPDATE SET
        /// clause is empty and the statement fails.
        /// </summary>
        internal async Task<long> Upsert(string tableName, string idColumnName, ContentValues data, SqliteTransaction transaction)
        {
            _logger.Verbose(nameof(Upsert) + "({TableName}, {IdColumnName}, {Data}, {Transaction})",
                            tableName, idColumnName, data, transaction);
            using (await StartOperationAsync(transaction, true).ConfigureAwait(false))
            {
                var serializedColumns = new List<string>();
                var serializedValues = new List<string>();
                var serializedUpdateStatements = new List<string>();
                // E.g. data {_id, name} with idColumnName "_id" gives columns "'_id', 'name'",
                // values "@_id, @name" and updates "name=excluded.name"; excluded is the row whose
                // insert conflicted.
                foreach (var dataKey in data.Select(v => v.Key))
                {
                    serializedColumns.Add($"'{dataKey}'");
                    serializedValues.Add($"@{dataKey}");
                    if (dataKey != idColumnName)
                    {
                        serializedUpdateStatements.Add($"{dataKey}=excluded.{dataKey}");
                    }
                }

                var concatenatedColumns = string.Join(", ", serializedColumns);
                var concatenatedValues = string.Join(", ", serializedValues);
                var concatenatedUpdates = string.Join(", ", serializedUpdateStatements);

                await using var connection = await GetOrCreateConnection(transaction).ConfigureAwait(false);
                await using var command = connection.CreateCommand();

                command.CommandType = CommandType.Text;
                // Both statements share one command text, so last_insert_rowid() is read on the
                // same connection right after the upsert; its 64-bit integer result is cast to
                // long.
                command.CommandText =
                    $"INSERT INTO {tableName} ({concatenatedColumns}) " +
                    $"  VALUES ({concatenatedValues}) " +
                    $"ON CONFLICT({idColumnName}) DO " +
                    $" UPDATE SET {concatenatedUpdates};" +
                    "SELECT last_insert_rowid();";
                foreach (var updateValue in data)
                {
                    command.Parameters.Add(new SqliteParameter("@" + updateValue.Key, updateValue.Value ?? DBNull.Value));
                }

                return (long)(await command.ExecuteScalarAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Returns an opened connection that the caller owns and must dispose; it uses the
        /// connection string in effect at call time.
        /// </summary>
        private async Task<SqliteConnection> CreateNewConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }

        /// <summary>
        /// Reuses the transaction's connection so commands join that transaction, wrapped in
        /// IndisposableConnection, which the caller's await using then disposes in place of that
        /// connection. Without a transaction connection, a newly opened connection is returned.
        /// </summary>
        private async Task<DbConnection> GetOrCreateConnection(SqliteTransaction transaction)
        {
            return transaction?.Connection != null
                       ? new IndisposableConnection(transaction.Connection)
                       : await CreateNewConnection().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Runs schema creation against the given instance, which may differ from this one, while
        /// logging through this instance's logger; returns true when at least one migration ran.
        /// </summary>
        private async Task<bool> InitializeAsync(SqliteDatabase sqliteDatabase)
        {
            _logger.Information("Initializing database...");

            var migrationsApplied = await SchemaHelper.CreateSchema(sqliteDatabase).ConfigureAwait(false);

            _logger.Information("Initialized database (migrations applied: {MigrationsApplied}).", migrationsApplied);

            return migrationsApplied;
        }

        /// <summary>
        /// Gate that each operation passes first; the returned handle must be disposed when the
        /// operation ends. Calls with a transaction return at once because they run inside an
        /// operation that has already passed. Otherwise the incarnation is read before the wait on
        /// _lockTask, so a reincarnation that finishes during the wait is detected.
        /// </summary>
        private async Task<IDisposable> StartOperationAsync(SqliteTransaction transaction,
                                                            bool throwOnDatabaseReincarnation)
        {
            if (transaction != null)
                return Disposable.Empty;

            var localDatabaseIncarnation = _databaseIncarnation;

            await _lockTask.ConfigureAwait(false);

            // Only ExecSql, Update and Upsert ask to throw; queries, deletes and transactions go
            // on against the new file.
            if (localDatabaseIncarnation != _databaseIncarnation && throwOnDatabaseReincarnation)
                throw new DatabaseReincarnatedException();

            Interlocked.Increment(ref _activeOperations);

            return Disposable.Create(() => Interlocked.Decrement(ref _activeOperations));
        }

        /// <summary>
        /// E.g. 3 gives appdata3.sqlite in the local application data folder.
        /// </summary>
        private static string CreateDatabaseFileName(int incarnation)
        {
            return Path.Combine(_defaultDatabasePath, $"appdata{incarnation}.sqlite");
        }

        /// <summary>
        /// Looks only at the file name, so digits in folder names are ignored: appdata12.sqlite
        /// gives 12, a name without digits gives 0, and a digit run beyond the int range makes
        /// int.Parse throw OverflowException.
        /// </summary>
        private static int DetermineIncarnation(string fileName)
        {
            var regexMatch = _regexExtractIncarnation.Match(Path.GetFileName(fileName));

            return regexMatch is { Success: true, Groups: var groups } ? int.Parse(groups["incarnation"].Value) : 0;
        }

        /// <summary>
        /// Picks the .sqlite file in the default folder with the latest last-access time, whatever
        /// its name, and falls back to appdata0.sqlite when there is none.
        /// </summary>
        private static string FindDefaultDatabasePath()
        {
            var existingDatabasePath =
                Directory.GetFiles(_defaultDatabasePath, "*.sqlite").OrderByDescending(File.GetLastAccessTime)
                         .FirstOrDefault();
            return existingDatabasePath ?? CreateDatabaseFileName(0);
        }

        /// <summary>
        /// A schema change run once per database; Id is the key recorded in the migration table, so
        /// it must stay fixed and unique across migrations.
        /// </summary>
        private interface IMigration
        {
            Guid Id { get; }

            Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx);
        }

        /// <summary>
        /// Supplies the Id and helpers that add columns through ExecSql on the migration's
        /// transaction.
        /// </summary>
        private abstract class MigrationBase : IMigration
        {
            protected MigrationBase(Guid id)
            {
                Id = id;
            }

            public Guid Id { get; }
            public abstract Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx);

            /// <summary>
            /// Issues ALTER TABLE ... ADD COLUMN; SQLite rejects it if the column already exists,
            /// which fails the migration and rolls back its transaction.
            /// </summary>
            protected virtual async Task AddColumnAsync(SqliteDatabase db, SqliteTransaction tx, string table, string columnName, string columnAttributes)
            {
                await db.ExecSql($"ALTER TABLE {table} ADD COLUMN {columnName} {columnAttributes};", tx).ConfigureAwait(false);
            }

            /// <summary>
            /// Adds the columns one at a time, in the order given, all on the same transaction.
            /// </summary>
            protected virtual async Task AddColumnsAsync(SqliteDatabase db, SqliteTransaction tx, params (string table, string columnName, string columnAttributes)[] newColumns)
            {
                foreach (var (table, columnName, columnAttributes) in newColumns)
                {
                    await AddColumnAsync(db, tx, table, columnName, columnAttributes).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Single-table form: e.g. ("document", ("a","text"), ("b","text")) expands to the
            /// triples (document, a, text) and (document, b, text).
            /// </summary>
            protected virtual Task AddColumnsAsync(SqliteDatabase db, SqliteTransaction tx, string table, params (string columnName, string columnAttributes)[] newColumns)
            {
                return AddColumnsAsync(db, tx, newColumns.Select(p => (table, p.columnName, p.columnAttributes)).ToArray());
            }
        }

        private class AddDbFilePathColumnToRelationTable : MigrationBase
        {
            public AddDbFilePathColumnToRelationTable() : base(Guid.Parse("db1ccfc4-095a-4886-a07b-23e035b2e518"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnAsync(db, tx, "documentrelation", "dbfilepath", "text");
            }
        }

        private class AddStatusColumnToRelationTable : MigrationBase
        {
            public AddStatusColumnToRelationTable() : base(Guid.Parse("39aa3268-8ddf-44a1-9f62-99f6c01b5722"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnAsync(db, tx, "document", "status", "text");
            }
        }

        private class AddCollectionPubSyncColumnToOrgLevelMigration : MigrationBase
        {
            /// <summary>
            /// Upper- and lower-case Guid strings parse to the same value, and the id is stored in
            /// N format, so the case used here does not matter.
            /// </summary>
            public AddCollectionPubSyncColumnToOrgLevelMigration() : base(Guid.Parse("16FCE597-7AEC-40DE-99C0-E6A838358188"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnsAsync(db, tx, "orglevel", ("collectionspubsync", "integer")).ConfigureAwait(false);
            }
        }

        private class AddFavoriteColumnToCollectionMigration : MigrationBase
        {
            public AddFavoriteColumnToCollectionMigration() : base(Guid.Parse("127d6d44-bdff-4ea4-8f64-02266d31c491"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnsAsync(db, tx, "collection", ("favoritesync", "integer"),
                    ("favoritesynctime", "text")).ConfigureAwait(false);
            }
        }

        private class AddPubSyncColumnToCollectionMigration : MigrationBase
        {
            public AddPubSyncColumnToCollectionMigration() : base(Guid.Parse(
                    "8754B13A-CB04-44CB-AA75-11977A6C4333"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnsAsync(db, tx, "collection", ("pubsync", "integer"),
                    ("pubsynctime", "text")).ConfigureAwait(false);
            }
        }

        private class AddPubLevelColumnsToCollectionMigration : MigrationBase
        {
            public AddPubLevelColumnsToCollectionMigration() : base(Guid.Parse(
                    "837F3EC4-C059-44A5-BF77-1C7C5ECDDE2C"))
            {
            }

            public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                return AddColumnsAsync(db, tx, "collection", ("publevel1", "text"), ("publevel2", "text"));
            }
        }

        private class AddQuickguideAndEmergencyColumnsToDocumentMigration : MigrationBase
        {
            public AddQuickguideAndEmergencyColumnsToDocumentMigration() : base(Guid.Parse(
                    "F654B7D1-8C39-4898-A8B2-9CBCD78583E2"))
            {
            }

            public override async Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
            {
                await AddColumnsAsync(db, tx, "document", ("emergencycategory", "text"),
                    ("emergencycategoryid", "text"), ("quickguidecategory", "text"),
                    ("quickguidecategoryid", "text")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds and upgrades the schema; every statement goes through the given SqliteDatabase,
        /// so it runs on whichever file that instance points to.
        /// </summary>
        private static class SchemaHelper
        {
            /// <summary>
            /// Order in which pending migrations run. A new migration needs a new Guid, and one
            /// already recorded is skipped wherever it sits in this list. Each enumeration yields
            /// new instances.
            /// </summary>
            private static IEnumerable<IMigration> Migrations
            {
                get
                {
                    yield return new AddQuickguideAndEmergencyColumnsToDocumentMigration();
                    yield return new AddPubLevelColumnsToCollectionMigration();
                    yield return new AddCollectionPubSyncColumnToOrgLevelMigration();
                    yield return new AddPubSyncColumnToCollectionMigration();
                    yield return new AddDocumentInfoColumnsMigration();
                    yield return new AddSendRevisionsToDocumentColumnMigration();
                    yield return new AddFavoriteColumnToCollectionMigration();
                    yield return new AddDescriptionKeywordsColumnsToDocumentMigration();
                    yield return new AddShowAuthorColumnToDocumentMigration();
                    yield return new AddSectionsColumnToDocumentMigration();
                    yield return new AddDbFilePathColumnToRelationTable();
                    yield return new AddStatusColumnToRelationTable();
                }
            }

            /// <summary>
            /// Creates each base table only if it is absent, so repeated calls on an existing file
            /// are harmless, then applies pending migrations and returns whether any ran. Columns
            /// added by migrations must stay out of these CREATE statements, or on a new file the
            /// migration's ADD COLUMN finds them present and fails.
            /// </summary>
            public static async Task<bool> CreateSchema(SqliteDatabase db)
            {
                await db.ExecSql(
                    "create table IF NOT EXISTS orglevel (_id text primary key, parentid text, name text,isregional integer,valsync integer,pubsync integer,valsynctime text,pubsynctime text,levelextraid text);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS document (_id text primary key, name text,favorite integer,author text,publisher text,lastmodified text,favoritevalcompany text,favoritevaldepartment text,version text,template text,publevel1 text,publevel2 text,html text);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS documentrelation (_id integer primary key autoincrement, docid text not null, relid text not null, reltype integer);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS collection (_id text primary key, title text not null, publisherdisplay text, treejson text,sync integer,synctime text);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS appsetupdocument (id integer primary key autoincrement, title text not null, language text, html text);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS localaddition (_id text primary key, docid text not null, additionid text, additionname text, validfor text, html text);",
                    null).ConfigureAwait(false);
                await db.ExecSql(
                    "create table IF NOT EXISTS template (_id text primary key, templatename text, modifiedtime text, imagename text);",
                    null).ConfigureAwait(false);
                // Holds one row per applied migration, keyed by its id in N format.
                await db.ExecSql(
                    "create table IF NOT EXISTS migration (_id text primary key);",
                    null).ConfigureAwait(false);

                return await ApplyMigrationsAsync(db).ConfigureAwait(false);
            }

            /// <summary>
            /// Runs one migration in its own transaction: checks for its id, runs it and records
            /// the id, all committed together, so a failing migration leaves neither its changes
            /// nor its record. Returns true only when it ran.
            /// </summary>
            private static Task<bool> ApplyMigrationAsync(SqliteDatabase db, IMigration migration)
            {
                return db.RunInTransaction(async tx =>
                {
                    var normalizedId = $"{migration.Id:N}";
                    // The flag is true when COUNT(*) is 0, meaning the id is not yet recorded; a
                    // recorded id returns false without running anything. Single() relies on
                    // COUNT(*) yielding exactly one row.
                    var migrationWasAlreadyExecuted = await db.ExecuteWithReader("SELECT COUNT(*) FROM migration WHERE _id = ?", new object[] { normalizedId }, r => r.GetInt32(0), vs => vs.Single() == 0, tx).ConfigureAwait(false);
                    if (!migrationWasAlreadyExecuted)
                        return false;

                    await migration.ExecuteAsync(db, tx).ConfigureAwait(false);
                    // The id goes into the text directly; N format yields only 32 lowercase hex
                    // digits.
                    await db.ExecSql($"INSERT INTO migration (_id) VALUES ('{normalizedId}')", tx).ConfigureAwait(false);

                    return true;
                });
            }

            /// <summary>
            /// Runs the migrations one after another in list order, each committed before the next
            /// starts; |= keeps the result true once any has run. An exception stops the loop, and
            /// the migrations committed before it stay applied.
            /// </summary>
            private static async Task<bool> ApplyMigrationsAsync(SqliteDatabase db)
            {
                var migrationsApplied = false;
                foreach (var migration in Migrations)
                {
                    migrationsApplied |= await ApplyMigrationAsync(db, migration).ConfigureAwait(false);
                }

                return migrationsApplied;
            }

            private class AddDescriptionKeywordsColumnsToDocumentMigration : MigrationBase
            {
                public AddDescriptionKeywordsColumnsToDocumentMigration() : base(Guid.Parse("008CF2DA-1B95-4DDA-B37C-1510726FAF72"))
                {
                }

                public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
                {
                    return AddColumnsAsync(db, tx, "document", ("description", "text"), ("keywords", "text"));
                }
            }

            private class AddDocumentInfoColumnsMigration : MigrationBase
            {
                public AddDocumentInfoColumnsMigration() : base(Guid.Parse("85690E7E-629A-43E3-835F-4776BF748728")) { }

                public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
                {
                    return AddColumnsAsync(db, tx, "document",
                        ("revisiondate", "text"), ("validfrom", "text"), ("approver1", "text"),
                        ("approverextra", "text"), ("approver2", "text"));
                }
            }

            private class AddSectionsColumnToDocumentMigration : MigrationBase
            {
                public AddSectionsColumnToDocumentMigration() : base(Guid.Parse("03D36E1A-4011-4546-A046-438D37A887CA")) { }

                public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
                {
                    return AddColumnsAsync(db, tx, "document", ("sections", "text"));
                }
            }

            private class AddSendRevisionsToDocumentColumnMigration : MigrationBase
            {
                public AddSendRevisionsToDocumentColumnMigration() : base(Guid.Parse(
                        "FC112CE5-1826-47C4-B929-E0B662C43F32"))
                { }

                public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
                {
                    return AddColumnsAsync(db, tx, "document", ("sendrevisionsto", "text"));
                }
            }

            private class AddShowAuthorColumnToDocumentMigration : MigrationBase
            {
                public AddShowAuthorColumnToDocumentMigration() : base(Guid.Parse(
                        "913E8FAF-68B9-4150-ABAD-DF277ECE2975"))
                { }

                public override Task ExecuteAsync(SqliteDatabase db, SqliteTransaction tx)
                {
                    return AddColumnsAsync(db, tx, "document", ("showauthor", "text"));
                }
            }
        }
    }
}
