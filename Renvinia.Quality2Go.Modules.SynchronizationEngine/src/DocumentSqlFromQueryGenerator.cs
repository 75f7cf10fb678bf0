/*
 * Turns search facet terms into SQL WHERE fragments for the document table, with the base class
 * combining the fragments and handling any facet it does not override. Facet names are dispatched
 * to handlers that build literal SQL text, and each handler doubles single quotes before placing a
 * value between quotes. The favorite and task filters read the live contents of two DynamicData
 * caches each time a term is handled, so the SQL reflects whatever the caches hold when the query
 * is generated. When one of those filters would have an empty id list, a constant true or false
 * result is returned in place of SQL.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using Contracts.Common.Search;
    using Contracts.Profile;
    using DynamicData;

    internal class DocumentSqlFromQueryGenerator : SqlFromQueryGeneratorBase
    {
        private readonly SourceCache<String, String> _favoriteIds;
        private readonly SourceCache<ITask, String> _tasks;

        protected override ResultType SupportedResultTypes => ResultType.Document;

        public DocumentSqlFromQueryGenerator(SourceCache<String, String> favoriteIds, SourceCache<ITask, String> taskIds)
        {
            this._favoriteIds = favoriteIds ?? throw new ArgumentNullException(nameof(favoriteIds));
            this._tasks = taskIds ?? throw new ArgumentNullException(nameof(taskIds));
        }

        /// <summary>
        /// These are the document columns a free-text facet term is matched against.
        /// </summary>
        protected override IEnumerable<String> GetColumnsForTextFacetTerm()
        {
            yield return "name";
            yield return "description";
            yield return "keywords";
        }

        /// <summary>
        /// A known facet name is checked against each special handler in turn. Any name that
        /// matches none of them goes to the base class.
        /// </summary>
        protected override IResult HandleFacetTerm(FacetTerm term)
        {
            if (term.FacetName == WellKnownFacetNames.QuickguideCategory)
            {
                return HandleQuickguideCategoryFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.EmergencyCategory)
            {
                return HandleEmergencyCategoryFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.DocumentType)
            {
                return HandleDocumentTypeFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.PublishedByOrganization)
            {
                return HandlePublishedByOrganizationFacetTerm(term);
            }

            if (term.FacetName == WellKnownFacetNames.ValidForOrganization)
            {
                return HandleValidForOrganizationFacetTerm(term);
            }

            return base.HandleFacetTerm(term);
        }

        protected override IResult HandleIsApprovalTaskFacetTerm(FacetTerm term)
            => HandleIsTaskFacetTerm(term, TaskType.ApproveDocument);

        protected override IResult HandleIsFavoriteFacetTerm(FacetTerm term)
        {
            // With no favorites, "IN ()" would be invalid SQL, so a constant result is returned
            // instead: false when including favorites, true when excluding them.
            if (this._favoriteIds.Count == 0)
            {
                return term.Value is Boolean include && include ? ConstantTermResult.False : ConstantTermResult.True;
            }

            var isInclude = term.Value is Boolean b && b;
            var inOrNotIn = isInclude ? "IN" : "NOT IN";
            // Each id is quoted, and any embedded single quote is doubled. For example, the ids A1
            // and O'x become 'A1', 'O''x'.
            var idsInSql = String.Join(", ", this._favoriteIds.Items.Select(id => "'" + id?.Replace("'", "''") + "'"));

            return Sql($"_id {inOrNotIn} ({idsInSql})");
        }

        protected override IResult HandleIsReceiptTaskFacetTerm(FacetTerm term)
            => HandleIsTaskFacetTerm(term, TaskType.SignForDocument);

        /// <summary>
        /// The synced facet never filters anything, because every document here matches it.
        /// </summary>
        protected override IResult HandleIsSyncedFacetTerm(FacetTerm term)
            => ConstantTermResult.True;

        protected override IResult HandleIsTaskFacetTerm(FacetTerm term)
            => HandleIsTaskFacetTerm(term, null);

        /// <summary>
        /// Maps a sort property name to a document column. Names without a mapping come back as
        /// null.
        /// </summary>
        protected override String MapOrderByProperty(String propertyName)
            => propertyName switch
            {
                "Title" => "name",
                "Publisher" => "publisher",
                "LastModified" => "lastmodified",
                _ => null,
            };

        /// <summary>
        /// When including, the result is the documents of tasks of the given type, or of any type
        /// if taskType is null, that still need action. When excluding, it drops documents of every
        /// matching task whatever its status. For example, Value=true with ApproveDocument gives
        /// "_id IN ('d1')" for one pending approval task on d1.
        /// </summary>
        private IResult HandleIsTaskFacetTerm(FacetTerm term, TaskType? taskType)
        {
            var isInclude = term.Value is Boolean b && b;

            var validIds = this._tasks.Items.Where(t =>
                (taskType == null || t.Type == taskType) &&
                (!isInclude || t.Status == Contracts.Profile.TaskStatus.ActionRequired)
            ).Select(task => "'" + task.DocumentId?.Replace("'", "''") + "'").ToList();

            // With no matching tasks, "IN ()" cannot be produced. Including therefore matches
            // nothing and excluding matches everything.
            if (validIds.Count == 0)
            {
                return isInclude ? ConstantTermResult.False : ConstantTermResult.True;
            }

            var inOrNotIn = isInclude ? "IN" : "NOT IN";
            return Sql($"_id {inOrNotIn} ({String.Join(", ", validIds)})");
        }

        private static IResult HandleDocumentTypeFacetTerm(FacetTerm term)
        {
            var value = $"{term.Value}".Replace("'", "''");

            return Sql($"template = '{value}'");
        }

        private static IResult HandleEmergencyCategoryFacetTerm(FacetTerm term)
            => GenerateTextQuery("emergencycategoryid", term.Operator.ResolveDefault(FacetQueryTermOperator.Equal), term.Value as String, false);

        /// <summary>
        /// The value "0000" selects documents whose publevel1 and publevel2 are both null or empty.
        /// Any other value matches either a top-level publisher with no second level, or a
        /// second-level publisher equal to the value. For example, "12" gives (publevel1='12' AND
        /// publevel2 empty) OR publevel2='12'.
        /// </summary>
        private static IResult HandlePublishedByOrganizationFacetTerm(FacetTerm term)
        {
            var value = $"{term.Value}".Replace("'", "''");

            return value == "0000"
                ? And(
                    Or(Sql("publevel1 IS NULL"), Sql("publevel1 = ''")),
                    Or(Sql("publevel2 IS NULL"), Sql("publevel2 = ''")))
                : Or(
                    And(Sql($"publevel1 = '{value}'"), Or(Sql("publevel2 IS NULL"), Sql("publevel2 = ''"))),
                    Sql($"publevel2 = '{value}'"));
        }

        /// <summary>
        /// The category value is wrapped in semicolons so that it matches one whole entry between
        /// ';' delimiters in quickguidecategoryid. For example, Equal with "7" becomes LIKE ';7;',
        /// and Like with "7" becomes LIKE ';%7%;'. A non-string value becomes null and is passed to
        /// GenerateTextQuery unchanged.
        /// </summary>
        private static IResult HandleQuickguideCategoryFacetTerm(FacetTerm term)
        {
            var op = term.Operator.ResolveDefault(FacetQueryTermOperator.Equal);
            String value = term.Value as String;

            if (value != null)
            {
                (op, value) = op switch
                {
                    //Into sqlite with % as wildcard. If no wildcard is used then its a perfect match
                    FacetQueryTermOperator.Equal => (FacetQueryTermOperator.Like, ";" + value + ";"),
                    FacetQueryTermOperator.Like => (FacetQueryTermOperator.Like, ";%" + value + "%;"),
                    FacetQueryTermOperator.NotEqual => (FacetQueryTermOperator.NotLike, ";" + value + ";"),
                    FacetQueryTermOperator.NotLike => (FacetQueryTermOperator.NotLike, ";%" + value + "%;"),
                    _ => (op, value)
                };
            }

            return GenerateTextQuery("quickguidecategoryid", op, value, true);
        }

        /// <summary>
        /// Matches documents that have a documentrelation row whose relid equals the value and
        /// whose reltype equals 1.
        /// </summary>
        private static IResult HandleValidForOrganizationFacetTerm(FacetTerm term)
        {
            var value = $"{term.Value}".Replace("'", "''");

            const String related = "1";
            return Sql($"_id IN (SELECT docid                        FROM documentrelation                        WHERE relid = '{value}'" +
                      $"                             AND {"reltype"} = {related})");
        }
    }
}
