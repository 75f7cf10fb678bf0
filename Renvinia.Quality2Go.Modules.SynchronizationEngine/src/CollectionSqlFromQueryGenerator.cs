using System;
using System.Collections.Generic;
using System.Linq;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>
    ///     Generator that converts <see cref="BooleanQuery" /> instances to SQL <c>FROM</c> clauses that can be used to
    ///     construct collection queries.
    /// </summary>
    internal class CollectionSqlFromQueryGenerator : SqlFromQueryGeneratorBase
    {
        /// <summary>
        /// Keys and values are both (type, id) pairs. Only Collection entries count as collection
        /// favorites.
        /// </summary>
        private readonly DynamicData.SourceCache<(FavoriteType FavoriteType, string ResultId), (FavoriteType FavoriteType, string ResultId)> _favoriteIds;

        protected override ResultType SupportedResultTypes => ResultType.Collection;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CollectionSqlFromQueryGenerator" /> class.
        /// </summary>
        /// <param name="favoriteIds">Favorite IDs.</param>
        public CollectionSqlFromQueryGenerator(DynamicData.SourceCache<(FavoriteType FavoriteType, string ResultId), (FavoriteType FavoriteType, string ResultId)> favoriteIds)
        {
            _favoriteIds = favoriteIds ?? throw new ArgumentNullException(nameof(favoriteIds));
        }

        /// <summary>
        /// Free-text terms search the title column only.
        /// </summary>
        protected override IEnumerable<string> GetColumnsForTextFacetTerm() => new[] { "title" };

        protected override IResult HandleIsApprovalTaskFacetTerm(FacetTerm term)
        {
            return HandleIsTaskFacetTerm(term);
        }

        protected override IResult HandleIsFavoriteFacetTerm(FacetTerm term)
        {
            // With no favorites at all, the term can never match, so a constant is returned
            // instead of building an IN list.
            if (_favoriteIds.Count == 0)
            {
                return ConstantTermResult.False;
            }

            // Single quotes are doubled to form SQL string literals, e.g. O'Neil becomes
            // 'O''Neil'.
            var favorites = _favoriteIds.Items.Where(f => f.FavoriteType == FavoriteType.Collection)
                                        .Select(f => $"'{f.ResultId?.Replace("'", "''")}'");
            return Sql($"_id IN ({string.Join(", ", favorites)})");
        }

        protected override IResult HandleIsReceiptTaskFacetTerm(FacetTerm term)
        {
            return HandleIsTaskFacetTerm(term);
        }

        /// <summary>
        /// Arms are tried in order: the "MANUAL" string, any int, then true, then false. An int or
        /// true matches when any one of the three sync columns holds that value. False matches when
        /// every column differs from Selected.
        /// </summary>
        protected override IResult HandleIsSyncedFacetTerm(FacetTerm term) =>
            term.Value switch {
                "MANUAL" => Sql($"{TableColumns.Sync} = 1"),
                int value => Or(
                    Sql($"{TableColumns.Sync} = {value}"),
                    Sql($"{TableColumns.PubSync} = {value}"),
                    Sql($"{TableColumns.FavoriteSync} = {value}")
                ),
                true => Or(
                    Sql($"{TableColumns.Sync} = {ManualSelectType.Selected}"),
                    Sql($"{TableColumns.PubSync} = {ManualSelectType.Selected}"),
                    Sql($"{TableColumns.FavoriteSync} = {ManualSelectType.Selected}")
                ),
                false => And(
                    Sql($"{TableColumns.Sync} != {ManualSelectType.Selected}"),
                    Sql($"{TableColumns.PubSync} != {ManualSelectType.Selected}"),
                    Sql($"{TableColumns.FavoriteSync} != {ManualSelectType.Selected}")
                ),
                _ => UnsupportedTermResult.Instance,
            };

        /// <summary>
        /// Collections are never tasks. Asking for tasks yields a constant false, and any other
        /// value yields a constant true.
        /// </summary>
        protected override IResult HandleIsTaskFacetTerm(FacetTerm term)
        {
            return term.Value is true
                       ? ConstantTermResult.False
                       : ConstantTermResult.True;
        }

        /// <summary>
        /// Only title and publisher are sortable. Every other property maps to null.
        /// </summary>
        protected override string MapOrderByProperty(string propertyName) =>
            propertyName switch {
                nameof(Contracts.Common.INode.Title) => "title",
                nameof(Contracts.Common.INode.Publisher) => "publisherdisplay",
                _ => null,
            };
    }
}
