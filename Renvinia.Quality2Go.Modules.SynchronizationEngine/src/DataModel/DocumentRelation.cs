/*
 * Names the documentrelation table and its columns, and defines relation type codes 1 to 7 as
 * integer constants. Code 5 is marked as not used for documents, and code 7 as used only on the
 * client side.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class DocumentRelation
    {
        public const int RELATION_TYPE_VALID_FOR = 1;
        public const int RELATION_TYPE_PUBLISHED_BY = 2;
        public const int RELATION_TYPE_COLLECTION = 3;
        public const int RELATION_TYPE_SELF = 4;
        public const int RELATION_TYPE_COLLECTION_PUBLISHED_BY = 5;  // NOT USED FOR DOCUMENT!!!
        public const int RELATION_TYPE_FAVORITE_COLLECTION = 6;
        public const int RELATION_TYPE_TASK = 7;  // Task type is only used at client side

        public const string TABLE = "documentrelation";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_DOCID = "docid";
        public const string COLUMN_RELATION_ID = "relid";
        public const string COLUMN_RELATION_TYPE = "reltype";
        public const string COLUMN_DBFILE_PATH = "dbfilepath";
    }
}
