/*
 * Builds SQLite SELECT statements from parts and runs them. Query calls BuildQuery. BuildQuery
 * maps the requested columns through the optional projection map and merges the builder's own
 * where clause with the caller's selection. BuildQueryString then assembles SELECT, FROM, WHERE,
 * GROUP BY, HAVING, ORDER BY and LIMIT in that order. The table list set by SetTables becomes the
 * FROM text; it starts empty, and if it is null Query returns without running anything. Strict
 * mode wraps the selection in an extra pair of parentheses and rejects caller-supplied column
 * aliases.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    internal class SqLiteQueryBuilder
    {
        /// <summary>
        /// Non-empty LIMIT text is checked against this pattern in BuildQueryString; a count such
        /// as "10" or an offset and count such as "20, 10" match.
        /// </summary>
        private static readonly Regex _limitPattern = new Regex("\\s*\\d+\\s*(,\\s*\\d+\\s*)?");

        private string _tables = "";

        private readonly bool _distinct;

        /// <summary>
        /// When set, maps each requested column name to the SQL text emitted for it.
        /// </summary>
        private readonly Dictionary<string, string> _projectionMap;

        /// <summary>
        /// Strict mode rejects caller-supplied AS aliases and wraps the selection an extra time
        /// before execution.
        /// </summary>
        private readonly bool _strict;

        /// <summary>
        /// A condition owned by the builder, combined with the caller's selection in ComputeWhere.
        /// </summary>
        private readonly StringBuilder _whereClause;

        /// <summary>
        /// Produces the SQL text without running it. The projection and where parts are computed
        /// first, then assembled together with the builder's distinct flag and table list.
        /// </summary>
        public string BuildQuery(
            string[] projectionIn, string selection, string groupBy,
            string having, string sortOrder, string limit)
        {
            var projection = ComputeProjection(projectionIn);
            var where = ComputeWhere(selection);
            return BuildQueryString(_distinct, _tables, projection, where, groupBy, having, sortOrder, limit);
        }

        /// <summary>
        /// Convenience overload that passes a null limit, so no LIMIT clause is added.
        /// </summary>
        public Task<T> Query<T>(SqliteDatabase db, string[] projectionIn, string selection,
            object[] selectionArgs, string groupBy, string having,
            string sortOrder, Func<DbDataReader, Task<T>> handler, SqliteTransaction transaction)
        {
            return Query(db, projectionIn, selection, selectionArgs, groupBy, having, sortOrder, null, handler,
                transaction);
        }

        public async Task<T> Query<T>(SqliteDatabase db, string[] projectionIn, string selection,
            object[] selectionArgs, string groupBy, string having,
            string sortOrder, string limit, Func<DbDataReader, Task<T>> handler, SqliteTransaction transaction)
        {
            // A null table list ends the call early with default(T), so handler is never invoked.
            if (_tables == null) return default(T);

            string sql = BuildQuery(projectionIn, selection, groupBy, having, sortOrder, limit);

            string sqlForValidation;
            // Only a non-empty selection is wrapped again. Because ComputeWhere adds its own
            // parentheses, selection "a = ?" ends up as "((a = ?))" in the WHERE clause.
            if (_strict && !string.IsNullOrEmpty(selection))
            {
                // In strict mode the user-supplied selection is wrapped in parentheses.
                var sqlWithWhereWrapped =
                    BuildQuery(projectionIn,
                        Wrap(selection),
                        groupBy, having, sortOrder, limit);
                sqlForValidation = sqlWithWhereWrapped;
            }
            else
            {
                sqlForValidation = sql;
            }

            object[] selectionArgs2 = selectionArgs;
            // The chosen SQL, the unchanged arguments, the handler and the transaction are passed
            // to db.ExecuteWithReader, and its awaited result is returned. ConfigureAwait(false)
            // lets the continuation run without the captured context.
            return await db.ExecuteWithReader(sqlForValidation, selectionArgs2, handler, transaction).ConfigureAwait(false);
        }

        public void SetTables(string inTables) => _tables = inTables;

        /// <summary>
        /// With no projection map, the requested columns are used as given. With a map, each column
        /// is replaced by its mapped text. A column without mapped text is kept only if it already
        /// carries an AS alias and strict mode is off; otherwise an ArgumentException is thrown.
        /// </summary>
        private string[] ComputeProjection(string[] projectionIn)
        {
            if (projectionIn != null && projectionIn.Length > 0)
            {
                if(_projectionMap != null)
                {
                    var projection = new string[projectionIn.Length];
                    var length = projectionIn.Length;

                    for (var i = 0; i < length; i++)
                    {
                        var userColumn = projectionIn[i];
                        string column = _projectionMap[userColumn];

                        if (column != null)
                        {
                            projection[i] = column;
                            continue;
                        }

                        // The alias check matches only " AS " or " as " with surrounding spaces,
                        // so mixed case such as " As " is not accepted.
                        if (!_strict &&
                            (userColumn.Contains(" AS ") || userColumn.Contains(" as ")))
                        {
                            /* A column alias already exist */
                            projection[i] = userColumn;
                            continue;
                        }

                        throw new ArgumentException("Invalid column " + projectionIn[i]);
                    }

                    return projection;
                }

                return projectionIn;
            }

            // No projection was requested. If a map is set this throws NotImplementedException;
            // otherwise it returns null, which makes BuildQueryString select *.
            if (_projectionMap != null)
            {
                throw new NotImplementedException("Uncomment and fix the following");
            }

            return null;
        }

        /// <summary>
        /// Each non-blank part is wrapped in parentheses and the two are joined with AND, so
        /// operator precedence inside one part cannot affect the other. Example: internal "x = 1"
        /// and selection "y = ?" give "(x = 1) AND (y = ?)"; if both are blank the result is null
        /// and no WHERE clause is added.
        /// </summary>
        private string ComputeWhere(string selection)
        {
            var hasInternal = !string.IsNullOrWhiteSpace(_whereClause?.ToString() ?? "");
            var hasExternal = !string.IsNullOrWhiteSpace(selection);

            if (hasInternal || hasExternal)
            {
                var where = new StringBuilder();

                if (hasInternal) where.Append('(').Append(_whereClause).Append(')');
                if (hasInternal && hasExternal) where.Append(" AND ");
                if (hasExternal) where.Append('(').Append(selection).Append(')');

                return where.ToString();
            }

            return null;
        }

        /// <summary>
        /// Add the names that are non-null in columns to s, separating them with commas.
        /// </summary>
        public static void AppendColumns(StringBuilder s, string[] columns)
        {
            var n = columns.Length;

            for (var i = 0; i < n; i++)
            {
                var column = columns[i];

                if (column != null)
                {
                    // The comma is written before each column after index 0, so ["a", "b"]
                    // produces "a, b".
                    if (i > 0)
                    {
                        s.Append(", ");
                    }

                    s.Append(column);
                }
            }

            // The trailing space separates the list from the FROM keyword that BuildQueryString
            // appends next.
            s.Append(' ');
        }

        public static string BuildQueryString(
            bool distinct, string tables, string[] columns, string where,
            string groupBy, string having, string orderBy, string limit)
        {
            // Validation runs before anything is built: HAVING without GROUP BY, or a limit that
            // does not match _limitPattern, throws ArgumentException.
            if (string.IsNullOrWhiteSpace(groupBy) && !string.IsNullOrWhiteSpace(having))
            {
                throw new ArgumentException(
                    "HAVING clauses are only permitted when using a groupBy clause");
            }

            if (!string.IsNullOrWhiteSpace(limit) && !_limitPattern.IsMatch(limit))
            {
                throw new ArgumentException("invalid LIMIT clauses:" + limit);
            }

            var query = new StringBuilder(120);

            query.Append("SELECT ");
            if (distinct)
            {
                query.Append("DISTINCT ");
            }

            // A null or empty column array selects every column with *.
            if (columns != null && columns.Length != 0)
            {
                AppendColumns(query, columns);
            }
            else
            {
                query.Append("* ");
            }

            query.Append("FROM ");
            query.Append(tables);

            // Clauses are appended in the order SQL requires, and blank ones are left out.
            // Example: table "document", where "(x = 1)", orderBy "name" and limit "10" give
            // "SELECT * FROM document WHERE (x = 1) ORDER BY name LIMIT 10".
            AppendClause(query, " WHERE ", where);
            AppendClause(query, " GROUP BY ", groupBy);
            AppendClause(query, " HAVING ", having);
            AppendClause(query, " ORDER BY ", orderBy);
            AppendClause(query, " LIMIT ", limit);

            return query.ToString();
        }

        private static void AppendClause(StringBuilder s, string name, string clause)
        {
            if (!string.IsNullOrWhiteSpace(clause))
            {
                s.Append(name);
                s.Append(clause);
            }
        }

        /// <summary>
        /// Returns null or blank text unchanged and otherwise surrounds it with parentheses.
        /// </summary>
        private static string Wrap(string arg)
        {
            return string.IsNullOrWhiteSpace(arg)
                ? arg
                : "(" + arg + ")";
        }
    }
}
