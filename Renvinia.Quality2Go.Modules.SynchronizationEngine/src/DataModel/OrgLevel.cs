/*
 * Describes one organisation level, with optional nested sub-levels, and converts a single level
 * into ContentValues for the orglevel table. The caller supplies the parent id, which is not
 * stored on the level, so each level's row is built on its own; subLevels is not written. Many
 * declared columns, such as the sync and selection counts, are not filled by this class.
 */
using System;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class OrgLevel
    {
        public const string TABLE = "orglevel";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_PARENT_ID = "parentid";
        public const string COLUMN_NAME = "name";
        public const string COLUMN_ISREGIONAL = "isregional";
        public const string COLUMN_VALSYNC = "valsync";
        public const string COLUMN_PUBSYNC = "pubsync";    
        public const string COLUMN_COLLECTIONSPUBSYNC = "collectionspubsync";    
        public const string COLUMN_VALSYNCTIME = "valsynctime";
        public const string COLUMN_PUBSYNCTIME = "pubsynctime";    
        public const string COLUMN_LEVEL_EXTRA_ID = "levelextraid";    
        public const string COLUMN_CNT = "cnt";
        public const string COLUMN_PARENT_SELECTED = "parentselected";
        public const string COLUMN_LEVEL_SELECTED_CNT = "selectedcnt";
        public const string COLUMN_SUBLEVEL_SELECTED_CNT = "subselectedcnt";
        public const string COLUMN_ISPARENT = "isparent";

        public const int STATUS_NOT_SYNCED = 0;
        public const int STATUS_SYNCED = 1;
        public const int STATUS_SYNC_REMOVED = 2;

        public bool modified;
        public string name;
        public string id;
        public OrgLevel[] subLevels;
        public string levelExtraDisplayId;

        /// <summary>
        /// name must be non-null because it is trimmed. A null parentid is stored as an empty
        /// string, so the parent column never receives null from this method.
        /// </summary>
        public ContentValues getContentValues(string? parentid)
        {
            var values = new ContentValues();
            values.Put(COLUMN_ID, id);
            // Only an id of exactly "0000" stores 1 in isregional; every other id, null included,
            // stores 0.
            values.Put(COLUMN_ISREGIONAL, id == "0000" ? 1 : 0);
            values.Put(COLUMN_NAME, name.Trim());
            if (parentid == null)
                parentid = "";
            values.Put(COLUMN_PARENT_ID, parentid);
            values.Put(COLUMN_LEVEL_EXTRA_ID, levelExtraDisplayId);

            return values;
        }
    }
}
