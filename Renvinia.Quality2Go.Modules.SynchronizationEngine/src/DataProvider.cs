/*
 * Turns content URIs into SQLite work. The constructor registers each path pattern with a
 * UriMatcher under an integer code, and Delete, Insert, Query and Update each match the incoming
 * URI and switch on that code to pick a table and the SQL to run. Writes go through Database's
 * Delete, Upsert, Update and ExecSql, and reads go through SqLiteQueryBuilder or raw SQL, with the
 * read and write methods taking an optional transaction. ApplyBatch runs a list of operations
 * inside one transaction and hands each of them this provider. The public Content*Uri strings give
 * callers URIs that the registered patterns match.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reactive;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>
    /// Routes content URIs under the authority "com.renvinia.q2s.DataProvider" to reads, writes and
    /// deletes on the local SQLite tables. Path constants double as table names, except
    /// appsetupdoc, whose table is appsetupdocument.
    /// </summary>
    internal class DataProvider
    {
        #region fields and constructor

        private const string AppSetupDocumentPath = "appsetupdoc";
        private const string CollectionPath = "collection";
        private const string Count = "count";
        private const string DeleteAll = "deleteall";
        private const string Docid = "docid";
        private const string DocumentPath = "document";
        private const string DocumentRelationPath = "documentrelation";
        private const string Id = "id";
        private const string LocalAdditionPath = "localaddition";
        private const string NoLevels = "nolevels";
        private const string OrglevelPath = "orglevel";
        private const string OrglevelSync = "sync";
        private const string Relation = "relation";
        private const string TemplatePath = "template";

        /// <summary>
        /// Codes that the matcher returns and the four switches test; each value must stay distinct
        /// so a switch can tell two patterns apart.
        /// </summary>
        private const int UriAppSetupDocument = 140;
        private const int UriAppSetupDocumentDeleteAll = 150;
        private const int UriCollection = 120;
        private const int UriCollectionId = 130;
        private const int UriDocument = 60;
        private const int UriDocumentAndDocumentRelation = 70;
        private const int UriDocumentCount = 200;
        private const int UriDocumentDeleteAll = 80;
        private const int UriDocumentId = 90;
        private const int UriDocumentRelation = 100;
        private const int UriDocumentsWithNoLevels = 160;
        private const int UriLocalAddition = 170;
        private const int UriLocalAdditionDocid = 190;
        private const int UriLocalAdditionId = 180;
        private const int UriOrglevel = 10;
        private const int UriOrglevelDeleteAll = 20;
        private const int UriOrglevelId = 50;
        private const int UriOrglevelSync = 40;
        private const int UriTemplate = 210;
        private const int UriTemplateId = 220;

        private readonly ILogger _logger;

        /// <summary>
        /// Every read and write in this class goes through this database object, including the raw
        /// SQL routes.
        /// </summary>
        public SqliteDatabase Database { get; }

        /// <summary>
        /// Filled only in the constructor and afterwards only read through match.
        /// </summary>
        private readonly UriMatcher _uriMatcher = new UriMatcher(-1);

        #endregion fields and constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DataProvider"/> class.
        /// </summary>
        public DataProvider(SqliteDatabase database, ILogger logger)
        {
            Database = database ?? throw new ArgumentNullException(nameof(database));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _uriMatcher.addURI(_authority, OrglevelPath, UriOrglevel);
            _uriMatcher.addURI(_authority, OrglevelPath + "/" + OrglevelSync, UriOrglevelSync);
            _uriMatcher.addURI(_authority, OrglevelPath + "/" + DeleteAll, UriOrglevelDeleteAll);
            _uriMatcher.addURI(_authority, OrglevelPath + "/" + Id + "/*", UriOrglevelId);
            _uriMatcher.addURI(_authority, DocumentPath, UriDocument);
            _uriMatcher.addURI(_authority, DocumentPath + "/" + Relation, UriDocumentAndDocumentRelation);
            _uriMatcher.addURI(_authority, DocumentPath + "/" + DeleteAll, UriDocumentDeleteAll);
            _uriMatcher.addURI(_authority, DocumentPath + "/" + Id + "/*", UriDocumentId);
            _uriMatcher.addURI(_authority, DocumentPath + "/" + Count, UriDocumentCount);
            _uriMatcher.addURI(_authority, DocumentRelationPath, UriDocumentRelation);
            _uriMatcher.addURI(_authority, CollectionPath, UriCollection);
            _uriMatcher.addURI(_authority, CollectionPath + "/" + Id + "/*", UriCollectionId);
            _uriMatcher.addURI(_authority, TemplatePath, UriTemplate);
            _uriMatcher.addURI(_authority, TemplatePath + "/" + Id + "/*", UriTemplateId);
            _uriMatcher.addURI(_authority, AppSetupDocumentPath, UriAppSetupDocument);
            _uriMatcher.addURI(_authority, AppSetupDocumentPath + "/" + DeleteAll, UriAppSetupDocumentDeleteAll);
            _uriMatcher.addURI(_authority, LocalAdditionPath, UriLocalAddition);
            _uriMatcher.addURI(_authority, LocalAdditionPath + "/" + Id + "/*", UriLocalAdditionId);
            _uriMatcher.addURI(_authority, LocalAdditionPath + "/" + Docid + "/*", UriLocalAdditionDocid);
            _uriMatcher.addURI(_authority,DocumentPath + "/" + NoLevels, UriDocumentsWithNoLevels);
        }

        #region write

        /// <summary>
        /// Runs the operations in list order inside one Database.RunInTransaction call, passing
        /// along the caller's transaction, and gives each operation this provider and the
        /// transaction object tx.
        /// </summary>
        public async Task<DataProviderResult[]> ApplyBatch(List<DataProviderOperation> operations, SqliteTransaction transaction)
        {
            // One slot per operation, so result[k] always belongs to operations[k].
            var result = new DataProviderResult[operations.Count];
            var i = 0;
            await Database.RunInTransaction(async (tx) =>
            {
                foreach (var op in operations)
                {
                    try
                    {
                        // C# evaluates the array index, and so advances i, before it awaits Apply;
                        // a failing operation therefore leaves null in its own slot, and later
                        // results stay aligned with their operations.
                        result[i++] = await op.Apply(this, tx)
                                              .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and does not leave the lambda, so the rest of
                        // the batch still runs and RunInTransaction never sees this exception.
                        _logger.Warning(ex, "Error executing operation.");
                    }
                }
            }
            , transaction).ConfigureAwait(false);
            // Null entries mark the operations that threw.
            return result;
        }

        /// <summary>
        /// Id routes ignore selection and selectionArgs and delete the single row whose _id equals
        /// the URI's last segment. Table routes pass the caller's selection straight through, and
        /// any code without a case throws ArgumentException. The result is the count from
        /// Database.Delete, or 0 for the nolevels route.
        /// </summary>
        public async Task<int> Delete(Uri uri, string? selection, object[]? selectionArgs, SqliteTransaction? transaction)
        {
            var matching = _uriMatcher.match(uri);
            var rowsUpdated = 0;
            switch (matching)
            {
                case UriOrglevelId:
                    // For ".../orglevel/id/42", Segments.Last() is "42", and it is passed as the
                    // argument for the "?" placeholder.
                    rowsUpdated = await Database.Delete(OrglevelPath, "_id=?", new object[] { uri.Segments.Last() }, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriOrglevel:
                    rowsUpdated = await Database.Delete(OrglevelPath, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriDocumentId:
                    rowsUpdated = await Database.Delete(DocumentPath, "_id=?", new object[] { uri.Segments.Last() }, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriDocument:
                    rowsUpdated = await Database.Delete(DocumentPath, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriCollectionId:
                    rowsUpdated = await Database.Delete(CollectionPath, "_id=?", new object[] { uri.Segments.Last() }, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriCollection:
                    rowsUpdated = await Database.Delete(CollectionPath, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriTemplateId:
                    rowsUpdated = await Database.Delete(TemplatePath, "_id=?", new object[] { uri.Segments.Last() }, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriLocalAddition:
                    rowsUpdated = await Database.Delete(LocalAdditionPath, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriLocalAdditionId:
                    rowsUpdated = await Database.Delete(LocalAdditionPath, "_id=?", new object[] { uri.Segments.Last() }, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriDocumentRelation:
                    rowsUpdated = await Database.Delete(DocumentRelationPath, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriAppSetupDocument:
                    rowsUpdated = await Database.Delete("appsetupdocument", selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;
                case UriDocumentsWithNoLevels:
                    // Deletes documents that no documentrelation row points to through docid. The
                    // LEFT JOIN leaves documentrelation._id NULL for those documents, and GROUP BY
                    // keeps one id per document. For example, with documents 1 and 2 and relations
                    // only for 1, only document 2 is deleted.
                    var sql = "DELETE FROM document WHERE _id IN (";
                    sql = sql + "SELECT document._id FROM document";
                    sql = sql + " LEFT JOIN documentrelation ON document._id = documentrelation.docid";
                    sql = sql + " WHERE documentrelation._id IS NULL";
                    sql = sql + " GROUP BY document._id";
                    sql = sql + ")";
                    // This route ignores selection and selectionArgs, and rowsUpdated stays 0
                    // because ExecSql's outcome is not stored.
                    await Database.ExecSql(sql, null)
                                  .ConfigureAwait(false);
                    break;

                default:
                    throw new ArgumentException("Unknown URI: " + uri);
            }

            return rowsUpdated;
        }

        /// <summary>
        /// Should delete all and reinitialize the database
        /// </summary>
        public async Task DeleteAndReinitializeDatabaseAsync()
        {
            // Only Database holds data here; the matcher just maps URIs, so nothing in this class
            // needs resetting.
            await Database.DeleteAndInitializeNewDatabaseAsync()
                          .ConfigureAwait(false);
        }

        public async Task<bool> InitializeAsync()
        {
            // Passes Database's result on unchanged.
            return await Database.InitializeAsync()
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Each supported table is written with Database.Upsert keyed on "_id", except
        /// appsetupdocument, which is keyed on the column named by Id ("id"). The row id that
        /// Upsert returns ends up in the returned URI, and any code without a case throws
        /// ArgumentException.
        /// </summary>
        public async Task<Uri> Insert(Uri uri, ContentValues values, SqliteTransaction? transaction)
        {
            var matching = _uriMatcher.match(uri);
            long rowId;
            switch (matching)
            {
                case UriOrglevel:
                    rowId = await Database.Upsert(OrglevelPath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriDocument:
                    rowId = await Database.Upsert(DocumentPath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriDocumentRelation:
                    rowId = await Database.Upsert(DocumentRelationPath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriCollection:
                    rowId = await Database.Upsert(CollectionPath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriTemplate:
                    rowId = await Database.Upsert(TemplatePath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriAppSetupDocument:
                    rowId = await Database.Upsert("appsetupdocument", Id, values, transaction)
                                          .ConfigureAwait(false);
                    break;
                case UriLocalAddition:
                    rowId = await Database.Upsert(LocalAdditionPath, "_id", values, transaction)
                                          .ConfigureAwait(false);
                    break;
                default:
                    throw new ArgumentException("Unknown URI: " + uri);
            }

            return new Uri("content://" + OrglevelPath + "/" + rowId);
        }

        #endregion

        #region read

        /// <summary>
        /// For handlers that read the reader themselves. Unit.Default is returned only so this
        /// overload can reuse the private Query&lt;T&gt;.
        /// </summary>
        public Task Query(
            Uri uri,
            string[]? projection,
            string? selection,
            object[]? selectionArgs,
            string? sortOrder,
            Func<DbDataReader, Task> handler,
            SqliteTransaction? transaction
        ) =>
            Query<Unit>(
                uri,
                projection,
                selection,
                selectionArgs,
                sortOrder,
                async r => {
                    await handler(r).ConfigureAwait(false);
                    return Unit.Default;
                },
                transaction
            );

        /// <summary>
        /// Reads every row before resultHandler runs, so the handler always gets a complete list,
        /// and an empty result gives an empty list rather than null. perRowHandler is called once
        /// per row, after ReadAsync has positioned the reader on that row.
        /// </summary>
        public Task<TResult> Query<TRow, TResult>(
            Uri uri,
            string[]? projection,
            string? selection,
            object[]? selectionArgs,
            string? sortOrder,
            Func<DbDataReader, Task<TRow>> perRowHandler,
            Func<IReadOnlyList<TRow>, Task<TResult>> resultHandler,
            SqliteTransaction? transaction
        ) =>
            Query(
                uri,
                projection,
                selection,
                selectionArgs,
                sortOrder,
                async r => {
                    var list = new List<TRow>();
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        list.Add(await perRowHandler(r).ConfigureAwait(false));
                    }

                    return await resultHandler(list).ConfigureAwait(false);
                },
                transaction
            );

        /// <summary>
        /// Synchronous form, wrapped with Task.FromResult into the asynchronous overload above, so
        /// both share the same row loop.
        /// </summary>
        public Task<TResult> Query<TRow, TResult>(
            Uri uri,
            string[]? projection,
            string? selection,
            object[]? selectionArgs,
            string? sortOrder,
            Func<DbDataReader, TRow> perRowHandler,
            Func<IReadOnlyList<TRow>, TResult> resultHandler,
            SqliteTransaction? transaction
        ) =>
            Query(
                uri,
                projection,
                selection,
                selectionArgs,
                sortOrder,
                r => Task.FromResult(perRowHandler(r)),
                r => Task.FromResult(resultHandler(r)),
                transaction
            );

        /// <summary>
        /// Builds the SQL for the matched URI, hands the open reader to handler and returns
        /// whatever handler returns. Id routes overwrite the caller's selection and selectionArgs,
        /// and several routes ignore sortOrder. An unmatched code returns default(T) instead of
        /// throwing the way the write methods do.
        /// </summary>
        private async Task<T> Query<T>(
            Uri uri,
            string[]? projection,
            string? selection,
            object[]? selectionArgs,
            string? sortOrder,
            Func<DbDataReader, Task<T>> handler,
            SqliteTransaction? transaction
        )
        {
            var qb = new SqLiteQueryBuilder();
            var matching = _uriMatcher.match(uri);

            switch (matching)
            {
                case UriOrglevelSync:
                    // Joins each level u to its children d. The subquery s counts, for each
                    // parent, the children with valsync=1, since SUM adds up the 0/1 results of
                    // the comparison. Joining s on d._id makes subselectedcnt the number of
                    // selected children of each child d. For example, if child A of u has three
                    // children and two of them have valsync=1, A's row shows 2.
                    qb.SetTables(
                        @"orglevel AS u LEFT JOIN " +
                        @"orglevel AS d ON " +
                        @"u._id=d.parentid LEFT JOIN " +
                        @"(SELECT parentid,SUM(valsync=1) AS subselectedcnt FROM orglevel GROUP BY parentid) AS s " +
                        @"ON d._id=s.parentid"
                    );

                    // "u._id" is passed as the grouping column, so the joined rows collapse to one
                    // per level u.
                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, "u._id", null, sortOrder, handler, transaction)
                                 .ConfigureAwait(false);
                case UriOrglevel:
                    qb.SetTables(OrglevelPath);

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, sortOrder, handler, transaction)
                                 .ConfigureAwait(false);
                case UriOrglevelId:
                    qb.SetTables(OrglevelPath);
                    // The caller's selection is replaced so that only the row named by the last
                    // segment is read.
                    selection = "_id=?";
                    selectionArgs = new object[] { uri.Segments.Last() };

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriLocalAddition:
                    qb.SetTables(LocalAdditionPath);

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriLocalAdditionDocid:
                    qb.SetTables(LocalAdditionPath);
                    // Reads the local additions of one document: the last segment is matched
                    // against the docid column rather than _id.
                    selection = Docid + "=?";
                    selectionArgs = new object[] { uri.Segments.Last() };

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriDocument:
                    qb.SetTables(DocumentPath);

                    // The caller's sortOrder is not used; UPPER(name) fills that slot, so rows
                    // come back ordered by name regardless of case.
                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, "UPPER(name)", handler, transaction)
                                 .ConfigureAwait(false);
                case UriDocumentCount:
                    qb.SetTables(DocumentPath);

                    // Projection, selection and sort are all replaced, and the handler reads a
                    // single COUNT(*) column.
                    return await qb
                                 .Query(Database, new[] { "COUNT(*)" }, null, null, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriDocumentAndDocumentRelation:
                    // selection must hold at least three parts separated by '¤', and a part equal
                    // to the literal "null" is skipped. Part 0 and part 1 are conditions on
                    // documentrelation, and part 2 is a condition on document. For example,
                    // "relA¤null¤favorite=1" gives "... WHERE _id IN (SELECT docid FROM
                    // documentrelation WHERE relA) AND favorite=1 ORDER BY UPPER(name)".
                    var documentIds = selection.Split('¤');
                    var sql = "SELECT _id,name,publisher,favorite FROM " +
                              DocumentPath;
                    // Records whether WHERE has been written yet, so each later part is joined
                    // with AND instead.
                    var first = false;
                    if (!documentIds[0].Equals("null"))
                    {
                        // Have IN param
                        sql = sql + " WHERE ";
                        first = true;
                        sql = sql + "_id IN (SELECT docid FROM documentrelation WHERE " +
                              documentIds[0] +
                              ")";
                    }

                    if (!documentIds[1].Equals("null"))
                    {
                        // Have IN param
                        if (!first)
                        {
                            sql = sql + " WHERE ";
                            first = true;
                        }
                        else
                        {
                            sql = sql + " AND ";
                        }

                        // A second, separate IN subquery means a document must satisfy both
                        // relation conditions, and each condition may be met by a different
                        // documentrelation row.
                        sql = sql + "_id IN (SELECT docid FROM documentrelation WHERE " +
                              documentIds[1] +
                              ")";
                    }

                    if (!documentIds[2].Equals("null"))
                    {
                        // Have other selection
                        if (!first)
                        {
                            sql = sql + " WHERE ";
                        }
                        else
                        {
                            sql = sql + " AND ";
                        }

                        // Part 2 is appended as it stands and refers to document's own columns.
                        sql = sql + documentIds[2];
                    }

                    sql += " ORDER BY UPPER(name)";
                    _logger.Debug("query({sql})", sql);
                    // The column list and the order are fixed here, so projection and sortOrder
                    // are ignored; selectionArgs still go along for any "?" placeholders in the
                    // three parts.
                    return await Database.ExecuteWithReader(sql, selectionArgs, handler, transaction)
                                         .ConfigureAwait(false);
                case UriDocumentsWithNoLevels:
                    qb.SetTables("document LEFT JOIN documentrelation ON document._id = documentrelation.docid");

                    // Returns the ids of documents that have no documentrelation row, one row per
                    // document because of the grouping on document._id. This is the same set that
                    // the nolevels delete removes, and the caller's projection and selection are
                    // ignored.
                    return await qb
                                 .Query(Database, new[] { "document._id" }, "documentrelation._id IS NULL", null, "document._id", null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriDocumentId:
                    qb.SetTables(DocumentPath);
                    selection = "_id=?";
                    selectionArgs = new object[] { uri.Segments.Last() };

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriDocumentRelation:
                    qb.SetTables(DocumentRelationPath);

                    // Here, and for local additions and id lookups, the caller's sortOrder is not
                    // passed on, so row order is whatever SQLite returns.
                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriCollection:
                    qb.SetTables(CollectionPath);

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, sortOrder, handler, transaction)
                                 .ConfigureAwait(false);
                case UriTemplate:
                    qb.SetTables(TemplatePath);

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, sortOrder, handler, transaction)
                                 .ConfigureAwait(false);

                case UriCollectionId:
                    qb.SetTables(CollectionPath);
                    selection = "_id=?";
                    selectionArgs = new object[] { uri.Segments.Last() };

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, null, handler, transaction)
                                 .ConfigureAwait(false);
                case UriAppSetupDocument:
                    qb.SetTables("appsetupdocument");

                    return await qb
                                 .Query(Database, projection, selection, selectionArgs, null, null, sortOrder, handler, transaction)
                                 .ConfigureAwait(false);
                default:
                    // Codes without a read case return default(T), which is null for reference
                    // types, and no SQL runs.
                    return default;
            }
        }

        #endregion

        #region update

        /// <summary>
        /// Only the five whole-table routes update rows, using the caller's selection; id routes
        /// and every other code throw ArgumentException. The result is the count from
        /// Database.Update.
        /// </summary>
        public async Task<int> Update(Uri uri, ContentValues values, string? selection, object[]? selectionArgs, SqliteTransaction? transaction)
        {
            var matching = _uriMatcher.match(uri);
            int updatedRows;
            switch (matching)
            {
                case UriOrglevel:
                    updatedRows = await Database.Update(OrglevelPath, values, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;

                case UriDocument:
                    updatedRows = await Database.Update(DocumentPath, values, selection, selectionArgs,
                                               transaction)
                                                .ConfigureAwait(false);
                    break;

                case UriCollection:
                    updatedRows = await Database.Update(CollectionPath, values, selection, selectionArgs,
                                               transaction)
                                                .ConfigureAwait(false);
                    break;

                case UriTemplate:
                    updatedRows = await Database.Update(TemplatePath, values, selection, selectionArgs, transaction)
                                                .ConfigureAwait(false);
                    break;

                case UriLocalAddition:
                    updatedRows = await Database.Update(LocalAdditionPath, values, selection, selectionArgs,
                                               transaction)
                                                .ConfigureAwait(false);
                    break;
                default:
                    throw new ArgumentException("Unknown URI: " + uri);
            }

            return updatedRows;
        }

        #endregion

        #region Paths

        /// <summary>
        /// Static initializers run in textual order, so _authority and _contentUri must stay above
        /// the Content*Uri fields that read them.
        /// </summary>
        private static readonly string _authority = BuildConfig.APPLICATION_ID + ".DataProvider";

        private static readonly string _contentUri = "content://" + _authority;

        [SuppressMessage("Usage", "CA2211:Non-constant fields should not be visible", Justification = "Ported from Xamarin.Android vesion")]
        [SuppressMessage("Design", "CA1707:Identifiers should not contain underscores", Justification = "Ported from Xamarin.Android vesion")]
        [SuppressMessage("Design", "CA1724:Type names should not match namespaces", Justification = "Ported from Xamarin.Android vesion")]
        public static string ContentOrglevelUri = _contentUri + "/" + OrglevelPath;

        /// <summary>
        /// This URI ends at "id" with no slash. A row URI needs "/" and the id appended, as in
        /// ".../orglevel/id/42", whose last segment Delete and Query read.
        /// </summary>
        public static string ContentOrglevelIdUri = _contentUri + "/" + OrglevelPath + "/" + Id;

        public static string ContentDocumentUri = _contentUri + "/" + DocumentPath;

        /// <summary>
        /// Matches UriDocumentCount, which only Query handles.
        /// </summary>
        public static string ContentDocumentCountUri = _contentUri + "/" + DocumentPath + "/" + Count;

        public static string ContentDocumentRelationUri = _contentUri + "/" + DocumentRelationPath;

        public static string ContentCollectionUri = _contentUri + "/" + CollectionPath;

        public static string ContentCollectionIdUri = _contentUri + "/" + CollectionPath + "/" + Id;

        public static string ContentTemplateUri = _contentUri + "/" + TemplatePath;

        public static string ContentTemplateIdUri = _contentUri + "/" + TemplatePath + "/" + Id;

        public static string ContentAppSetupDocumentUri = _contentUri + "/" + AppSetupDocumentPath;

        public static string ContentLocalAdditionUri = _contentUri + "/" + LocalAdditionPath;

        public static string ContentLocalAdditionIdUri = _contentUri + "/" + LocalAdditionPath + "/" + Id;

        /// <summary>
        /// Query returns the ids of documents without relations on this URI, and Delete removes
        /// those documents.
        /// </summary>
        public static string ContentDocumentsWithNoLevelsUri = _contentUri + "/" + DocumentPath + "/" + NoLevels;

        #endregion Paths
    }
}
