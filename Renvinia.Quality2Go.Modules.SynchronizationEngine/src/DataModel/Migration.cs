/*
 * Names the migration table and its id column; nothing else is defined.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class Migration
    {
        public const string TABLE = "migration";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
    }
}
