/*
 * Tests the SQL that the synchronization engine builds from search terms and sortings, and how a
 * document's quickguide categories are stored. The shared Generator is built over two empty
 * caches, so any term that depends on them sees no entries. The results distinguish an empty
 * string from null. An empty string means no clause, so nothing is filtered out, while null means
 * the term can match nothing. The last test runs generated clauses against an in-memory SQLite
 * table filled through Document.GetContentValues.
 */
using System.Collections.Generic;
using DynamicData;
using Microsoft.Data.Sqlite;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Renvinia.Quality2Go.Modules.SynchronizationEngine;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel;
using Serilog.Core;
using Xunit;

namespace Renvinia.Quality2Go.Tests
{
    public class SyncTests
    {
        private static readonly DocumentSqlFromQueryGenerator Generator =
            new DocumentSqlFromQueryGenerator(new SourceCache<string, string>(id => id), new SourceCache<ITask, string>(t => t.DocumentId));

        [Fact]
        public void FilterReachesTheDocumentQueryOnlyWhenCommittedAndResetClearsIt()
        {
            var filter = new FilterBuilder();
            filter.DocumentTypes.Add(new FacetValue("Instruction"));
            filter.DocumentTypes.Add(new FacetValue("Guideline"));
            filter.PublishedByOrganizations.Add(new FacetValue("NH0101", "Emergency Department"));
            // Adding facet values does not build a term by itself; Term stays null until Commit.
            Assert.Null(filter.Term);

            filter.Commit();
            // Document types are ORed together and then ANDed with the organisation. An
            // organisation matches either as the first level with no second level, or as the
            // second level.
            Assert.Equal("WHERE (template = 'Instruction' OR template = 'Guideline')"
                         + " AND (publevel1 = 'NH0101' AND (publevel2 IS NULL OR publevel2 = '') OR publevel2 = 'NH0101')",
                Generator.GenerateWhereClause(filter.Term));

            filter.Reset();
            // Reset leaves a term rather than null, and committing it gives no WHERE clause at
            // all.
            Assert.NotNull(filter.Term);
            filter.Commit();
            Assert.Equal("", Generator.GenerateWhereClause(filter.Term));
        }

        [Fact]
        public void AConstantTrueBranchMakesAnOrMatchEverythingAndOnlyFalseBranchesMatchNothing()
        {
            // For the document generator, Type Document is always true, so the whole OR yields no
            // clause.
            Assert.Equal("", Generator.GenerateWhereClause(Term.Or(
                Term.Match(WellKnownFacetNames.Type, ResultType.Document), Term.Match(WellKnownFacetNames.DocumentType, "Instruction"))));
            // With no favourites, the favourite branch is false, as is the collection type for documents.
            Assert.Null(Generator.GenerateWhereClause(Term.Or(
                Term.Match(WellKnownFacetNames.IsFavorite, true), Term.Match(WellKnownFacetNames.Type, ResultType.Collection))));
        }

        [Fact]
        public void SortingOnlyByWhatCollectionsHaveNoColumnForGivesNoOrderBy()
        {
            var collections = new CollectionSqlFromQueryGenerator(new SourceCache<(FavoriteType, string), (FavoriteType, string)>(f => f));

            // Collections have no column for modified, so that key is dropped and only title
            // remains in the second sorting.
            Assert.Equal("", collections.GenerateOrderByClause(Sorting.Parse("!modified")));
            Assert.Equal("ORDER BY title ASC", collections.GenerateOrderByClause(Sorting.Parse("!modified,title")));
        }

        [Fact]
        public void QuickguideCategoriesAreStoredBetweenSemicolonsAndMatchWholeIdsOnly()
        {
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Execute(connection, "CREATE TABLE document (_id text, quickguidecategoryid text)");
            // D3 pairs two ids with only one name, and the assertions expect it under neither id.
            // QG12 must not match QG1, even though it begins with it.
            foreach (var (id, ids, names) in new[] { ("D1", "QG1;QG2", "Hygiene;Gloves"), ("D2", "QG12", "Masks"), ("D3", "QG1;QG2", "Hygiene") })
            {
                var values = new Document { id = id, publisher = "", quickguidecategoryid = ids, quickguidecategory = names }.GetContentValues(Logger.None);
                Execute(connection, "INSERT INTO document VALUES ($id, $category)", ("$id", id), ("$category", values.GetAsString("quickguidecategoryid")));
            }

            Assert.Equal(new[] { "D1" }, Ids(connection, "QG1"));
            Assert.Equal(new[] { "D1" }, Ids(connection, "QG2"));
            Assert.Equal(new[] { "D2" }, Ids(connection, "QG12"));
        }

        private static List<string> Ids(SqliteConnection connection, string category)
        {
            // Ordering by _id keeps the list stable for comparison.
            using var command = new SqliteCommand("SELECT _id FROM document "
                + Generator.GenerateWhereClause(Term.Match(WellKnownFacetNames.QuickguideCategory, category)) + " ORDER BY _id", connection);
            using var reader = command.ExecuteReader();
            var ids = new List<string>();
            while (reader.Read())
                ids.Add(reader.GetString(0));
            return ids;
        }

        private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = new SqliteCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? System.DBNull.Value);
            command.ExecuteNonQuery();
        }
    }
}
