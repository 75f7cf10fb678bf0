/*
 * Translates a search query (a term tree, sorting, offset and limit) into SQL text of the form
 * WHERE, ORDER BY, LIMIT. Generate hands the term to GenerateResult, which dispatches facet, AND
 * and OR terms to handlers. Each handler yields one of three results: SQL text, a constant true or
 * false, or an unsupported marker. Combine folds child results into a single result, cutting short
 * on unsupported terms and on constants that settle the whole AND or OR. Subclasses supply the
 * supported result types, the text-search columns and the sort-column mapping, and may override
 * the facet handlers that report unsupported here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvinia.Quality2Go.Contracts.Common.Search;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal abstract class SqlFromQueryGeneratorBase
    {
        /// <summary>
        /// Compared with the value of a Type facet through HasFlag, so that value must contain
        /// every bit set here to count as a match.
        /// </summary>
        protected abstract ResultType SupportedResultTypes { get; }

        /// <summary>
        /// A null query gives an empty string, while a null WHERE part (unsupported or always-false
        /// term) makes the whole result null. The three parts are joined with single spaces, so
        /// empty parts leave extra spaces; for example "WHERE a = 'x'", no sorting, offset 0 and
        /// limit 10 give "WHERE a = 'x'  LIMIT 10".
        /// </summary>
        public virtual string Generate(QueryRequest query)
        {
            if (query == null)
            {
                return "";
            }

            string whereClause = GenerateWhereClause(query.Query.Term);
            if (whereClause == null)
            {
                return null;
            }

            string orderBy = GenerateOrderByClause(query.Query.Sorting);
            string limitAndOffset = GenerateLimitClause(query.Offset, query.Limit);

            return $"{whereClause} {orderBy} {limitAndOffset}";
        }

        /// <summary>
        /// Offset 0 with limit int.MaxValue means no limit and yields null, which interpolates as
        /// nothing in Generate. Offset 20 with limit 10 gives "LIMIT 10 OFFSET 20"; a nonzero
        /// offset with int.MaxValue still writes the large limit.
        /// </summary>
        public virtual string GenerateLimitClause(int offset, int limit)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (limit <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(limit));
            }

            return offset switch
            {
                0 when limit == int.MaxValue => null,
                0 => $"LIMIT {limit}",
                _ => $"LIMIT {limit} OFFSET {offset}"
            };
        }

        /// <summary>
        /// Null sorting or an empty property list gives an empty string. Each property goes through
        /// MapOrderByProperty, and blank results are dropped; for example Name ascending and Date
        /// descending mapped to name and created give "ORDER BY name ASC, created DESC".
        /// </summary>
        public virtual string GenerateOrderByClause(Sorting sorting)
        {
            if (sorting?.OrderByProperties.Any() != true)
            {
                return string.Empty;
            }

            string columns = string.Join(", ",
                sorting.OrderByProperties
                    .Select(o => (propertyName: MapOrderByProperty(o.PropertyName), o.Ascending))
                    .Where(p => !string.IsNullOrWhiteSpace(p.propertyName))
                    .Select(p => p.propertyName + " " + (p.Ascending ? "ASC" : "DESC")));

            // Properties that map to no column are left out; with none left there is no ORDER BY.
            return columns.Length == 0 ? string.Empty : "ORDER BY " + columns;
        }

        /// <summary>
        /// Returns the column text for a sort property, or null or whitespace to leave that
        /// property out of the ORDER BY.
        /// </summary>
        protected abstract string MapOrderByProperty(string propertyName);

        /// <summary>
        /// A null term or a constant true means no filter (empty string). An unsupported term or a
        /// constant false gives null. The `when c` guard relies on the implicit bool conversion of
        /// ConstantTermResult.
        /// </summary>
        public virtual string GenerateWhereClause(Term term)
        {
            if (term == null)
            {
                return string.Empty;
            }

            return GenerateResult(term) switch
            {
                SqlResult r => "WHERE " + r.Sql,
                UnsupportedTermResult _ => null,
                ConstantTermResult c when c => string.Empty,
                ConstantTermResult _ => null,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Term types other than facet, AND and OR throw.
        /// </summary>
        protected virtual IResult GenerateResult(Term term)
        {
            return term switch
            {
                FacetTerm t => HandleFacetTerm(t),
                AndTerm t => HandleAndTerm(t),
                OrTerm t => HandleOrTerm(t),
                _ => throw new ArgumentOutOfRangeException(nameof(term))
            };
        }

        protected virtual IResult HandleAndTerm(AndTerm term)
        {
            return And(term.Terms.Select(GenerateResult));
        }

        /// <summary>
        /// Facet names are checked in this order, and any unrecognised name is reported as
        /// unsupported.
        /// </summary>
        protected virtual IResult HandleFacetTerm(FacetTerm term)
        {
            if (term.FacetName == WellKnownFacetNames.Text)
            {
                return HandleTextFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.Type)
            {
                return HandleTypeFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.IsFavorite)
            {
                return HandleIsFavoriteFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.IsTask)
            {
                return HandleIsTaskFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.IsApprovalTask)
            {
                return HandleIsApprovalTaskFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.IsReceiptTask)
            {
                return HandleIsReceiptTaskFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.IsSynced)
            {
                return HandleIsSyncedFacetTerm(term);
            }

            return UnsupportedTermResult.Instance;
        }

        /// <summary>
        /// These five handlers report unsupported here, so a query using such a facet makes
        /// Generate return null unless a subclass overrides the handler.
        /// </summary>
        protected virtual IResult HandleIsApprovalTaskFacetTerm(FacetTerm term)
        {
            return UnsupportedTermResult.Instance;
        }

        protected virtual IResult HandleIsFavoriteFacetTerm(FacetTerm term)
        {
            return UnsupportedTermResult.Instance;
        }

        protected virtual IResult HandleIsReceiptTaskFacetTerm(FacetTerm term)
        {
            return UnsupportedTermResult.Instance;
        }

        protected virtual IResult HandleIsSyncedFacetTerm(FacetTerm term)
        {
            return UnsupportedTermResult.Instance;
        }

        protected virtual IResult HandleIsTaskFacetTerm(FacetTerm term)
        {
            return UnsupportedTermResult.Instance;
        }

        protected virtual IResult HandleOrTerm(OrTerm term)
        {
            return Or(term.Terms.Select(GenerateResult));
        }

        /// <summary>
        /// The value is split into whitespace tokens. Each token must match at least one column (OR
        /// across columns), and every token must match (AND across tokens). With Like passed as the
        /// default operator, "foo bar" over columns a and b gives "(a LIKE '%foo%' OR b LIKE
        /// '%foo%') AND (a LIKE '%bar%' OR b LIKE '%bar%')". An empty value yields no tokens, so
        /// the AND over nothing is true and no filter applies.
        /// </summary>
        protected virtual IResult HandleTextFacetTerm(FacetTerm term)
        {
            IEnumerable<string> tokens = Tokenize(term.Value?.ToString());
            IEnumerable<string> columns = GetColumnsForTextFacetTerm();

            return And(
                tokens.Select(
                    t => Or(
                        columns.Select(
                            c => GenerateTextQuery(
                                c,
                                term.Operator.ResolveDefault(FacetQueryTermOperator.Like),
                                t,
                                true)))));
        }

        /// <summary>
        /// A ResultType value that contains all supported bits becomes constant true, which removes
        /// the filter. Any other ResultType becomes false, which makes the WHERE part null. A value
        /// of another type, or null, is unsupported.
        /// </summary>
        protected virtual IResult HandleTypeFacetTerm(FacetTerm term)
        {
            ResultType supportedTypes = SupportedResultTypes;

            return term.Value switch
            {
                ResultType t when t.HasFlag(supportedTypes) => (IResult)ConstantTermResult.True,
                ResultType _ => ConstantTermResult.False,
                _ => UnsupportedTermResult.Instance
            };
        }

        /// <summary>
        /// Columns that every text token is matched against.
        /// </summary>
        protected abstract IEnumerable<string> GetColumnsForTextFacetTerm();

        protected static IResult And(params IResult[] terms)
        {
            return And((IEnumerable<IResult>)terms);
        }

        protected static IResult And(IEnumerable<IResult> terms)
        {
            return Combine(OpAnd, terms);
        }

        /// <summary>
        /// Compared by Combine against OpOr, so any operator other than OR is treated with AND
        /// rules for constants.
        /// </summary>
        private const string OpAnd = "AND";

        /// <summary>
        /// An unsupported child returns at once, and later children are not evaluated. A false
        /// child settles an AND and a true child settles an OR. A true child in an AND, or a false
        /// child in an OR, is neutral and only recorded in anyFalse. SQL children are joined with
        /// the operator, so an AND of [a=1, True, b=2] gives "a=1 AND b=2".
        /// </summary>
        protected static IResult Combine(string @operator, IEnumerable<IResult> terms)
        {
            StringBuilder sb = new StringBuilder();
            int index = 0;
            bool anyFalse = false;

            foreach (IResult term in terms)
            {
                switch (term)
                {
                    case UnsupportedTermResult result:
                        return result;

                    case ConstantTermResult result:
                        if (!result && @operator != OpOr)
                        {
                            return ConstantTermResult.False;
                        }
                        if (result && @operator == OpOr)
                        {
                            return ConstantTermResult.True;
                        }
                        // Needed only when no SQL child appears, to tell an OR of all-false
                        // branches from an empty or all-true set.
                        anyFalse |= !result;
                        break;

                    case SqlResult result:
                        if (index > 0)
                        {
                            sb.Append(" ");
                            sb.Append(@operator);
                            sb.Append(" ");
                        }
                        sb.Append(result.Sql);
                        index++;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(term));
                }
            }

            // No SQL: an OR whose branches are all false is false; otherwise every term was true.
            if (index == 0)
            {
                return anyFalse ? ConstantTermResult.False : ConstantTermResult.True;
            }

            string sql = sb.ToString();

            // Group operations if there are more than one name and the operator is OR
            if (index > 1 && @operator == OpOr)
            {
                // AND binds tighter than OR in SQL, so an OR nested inside an AND needs these
                // brackets. An AND nested inside an OR keeps its meaning without them, as does a
                // single child.
                sql = "(" + sql + ")";
            }

            return Sql(sql);
        }

        /// <summary>
        /// Single quotes are doubled for the SQL string literal, so O'Neil under Like with
        /// full-text gives "col LIKE '%O''Neil%'". A blank value becomes null, which turns Like and
        /// Equal into IS NULL checks.
        /// </summary>
        protected static IResult GenerateTextQuery(string column, FacetQueryTermOperator @operator, string value, bool supportsFullTextSearch)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Escape single quotes
                value = value.Replace("'", "''");
            }
            else
            {
                // The value is empty, treat it as if there is no value
                value = null;
            }

            // NotEqual and NotLike also require a non-null, non-empty column, so rows without a
            // value never match. With no value, they match any filled column. Like without
            // full-text support falls back to equality, and other operators are unsupported.
            return @operator switch
            {
                FacetQueryTermOperator.Like when value != null && supportsFullTextSearch => Sql($"{column} LIKE '%{value}%'"),
                FacetQueryTermOperator.Like when value != null => Sql($"{column} = '{value}'"),
                FacetQueryTermOperator.Like => Sql($"{column} IS NULL"),

                FacetQueryTermOperator.NotEqual when value != null => And(
                    Sql($"{column} != '{value}'"),
                    Sql($"{column} IS NOT NULL"),
                    Sql($"{column} != ''")),
                FacetQueryTermOperator.NotEqual => And(
                    Sql($"{column} IS NOT NULL"),
                    Sql($"{column} != ''")),

                FacetQueryTermOperator.Equal when value != null => Sql($"{column} = '{value}'"),
                FacetQueryTermOperator.Equal => Sql($"{column} IS NULL"),

                FacetQueryTermOperator.NotLike when value != null => And(
                    Sql($"{column} NOT LIKE '%{value}%'"),
                    Sql($"{column} IS NOT NULL"),
                    Sql($"{column} != ''")),
                FacetQueryTermOperator.NotLike => And(
                    Sql($"{column} IS NOT NULL"),
                    Sql($"{column} != ''")),

                _ => UnsupportedTermResult.Instance
            };
        }

        protected static IResult Or(IEnumerable<IResult> terms)
        {
            return Combine(OpOr, terms);
        }
        
        /// <summary>
        /// Combine checks for this value to decide OR short-circuiting and bracketing.
        /// </summary>
        private const string OpOr = "OR";

        protected static IResult Or(params IResult[] terms)
        {
            return Or((IEnumerable<IResult>)terms);
        }

        /// <summary>
        /// SqlResult throws on blank text, so callers must pass a non-empty fragment.
        /// </summary>
        protected static IResult Sql(string sql)
        {
            return new SqlResult(sql);
        }

        /// <summary>
        /// Null becomes an empty sequence. Splitting on space, newline, tab and carriage return
        /// with empty entries removed turns " a  b\n" into "a" and "b".
        /// </summary>
        private static IEnumerable<string> Tokenize(string v)
        {
            return (v ?? "")
                .Split(new [] {' ', '\n', '\t', '\r'}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Marker for the three result kinds nested below. Combine and GenerateWhereClause throw on
        /// any other implementation.
        /// </summary>
        protected interface IResult
        {
        }
        
        /// <summary>
        /// Wraps a bool so a term can be known true or false without SQL. The implicit conversion
        /// lets Combine write `!result`, and a default instance holds false.
        /// </summary>
        protected readonly struct ConstantTermResult : IResult, IEquatable<ConstantTermResult>
        {
            private ConstantTermResult(bool value)
            {
                _value = value;
            }
            
            public static readonly ConstantTermResult False = new ConstantTermResult(false);

            public static readonly ConstantTermResult True = new ConstantTermResult(true);

            public bool Equals(ConstantTermResult other)
            {
                return _value == other._value;
            }

            public override bool Equals(object obj)
            {
                return obj is ConstantTermResult other && Equals(other);
            }

            public override int GetHashCode()
            {
                return _value.GetHashCode();
            }

            public static bool operator ==(ConstantTermResult left, ConstantTermResult right)
            {
                return left.Equals(right);
            }

            public static implicit operator bool(ConstantTermResult constantTermResult)
            {
                return constantTermResult._value;
            }

            public static bool operator !=(ConstantTermResult left, ConstantTermResult right)
            {
                return !left.Equals(right);
            }
            
            private readonly bool _value;
        }

        /// <summary>
        /// Holds a non-blank SQL fragment. Blank text is rejected with ArgumentNullException, even
        /// when it is not null.
        /// </summary>
        protected struct SqlResult : IResult
        {
            public SqlResult(string sql)
            {
                if (string.IsNullOrWhiteSpace(sql))
                {
                    throw new ArgumentNullException(nameof(sql));
                }

                Sql = sql;
            }

            public string Sql { get; }
        }

        /// <summary>
        /// Carries no data. Any instance matches the type pattern, and Instance is simply the
        /// default value.
        /// </summary>
        protected struct UnsupportedTermResult : IResult
        {
            public static readonly UnsupportedTermResult Instance = default;
        }
    }
}
