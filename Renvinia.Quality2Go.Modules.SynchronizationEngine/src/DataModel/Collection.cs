/*
 * Holds a collection's fields and turns them into ContentValues for the collection table.
 * getContentValues writes the id from docid, a trimmed title, the publisher display, the tree JSON
 * and both publication levels. The second level goes through a local helper that ties it to the
 * first. Status, version, modified and the sync columns are not written here.
 */
using System;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class Collection
    {
        public const int STATUS_NOT_SYNCED = 0;
        public const int STATUS_SYNCED = 1;
        public const int STATUS_SYNC_REMOVED = 2;

        public const string TABLE = "collection";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_TITLE = "title";
        public const string COLUMN_PUBLISHERDISPLAY = "publisherdisplay";
        public const string COLUMN_TREEJSON = "treejson";

        // only for internal lokation usage
        public const string COLUMN_SYNC = "sync";
        public const string COLUMN_SYNCTIME = "synctime";
        public const string COLUMN_PUBLEVEL1 = "publevel1";
        public const string COLUMN_PUBLEVEL2 = "publevel2";
        public const string COLUMN_PUBSYNC = "pubsync";
        public const string COLUMN_PUBSYNCTIME = "pubsynctime";
        public const string COLUMN_FAVORITESYNC = "favoritesync";
        public const string COLUMN_FAVORITESYNCTIME = "favoritesynctime";

        public string status;
        public string docid;
        public string modifiedname;
        public string modifiedtime;
        public string treeJSON;
        public string publisherdisplay;
        public int version;
        public string title;
        public bool modified;
        public string publevel1id;
        public string publevel2id;

        public ContentValues getContentValues()
        {
            // Returns null when either part is null, empty or whitespace. Returns suffix unchanged
            // if it already starts with prefix, ignoring case, and otherwise joins the two.
            // Example: prefix "P1" with suffix "X" gives "P1X", while suffix "p1X" stays "p1X".
            string EnsurePrefixed(string? prefix, string? suffix)
            {
                if (string.IsNullOrWhiteSpace(suffix)) return null;
                if (string.IsNullOrWhiteSpace(prefix)) return null;

                if (suffix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return suffix;

                return prefix + suffix;
            }

            var values = new ContentValues();

            values.Put(COLUMN_ID, docid);
            // title must be non-null because Trim is called on it; surrounding whitespace is
            // removed before storage.
            values.Put(COLUMN_TITLE, title.Trim());
            values.Put(COLUMN_PUBLISHERDISPLAY, publisherdisplay);
            values.Put(COLUMN_TREEJSON, treeJSON);
            values.Put(COLUMN_PUBLEVEL1, publevel1id);
            // A blank publevel1id therefore stores null for level 2, even when publevel2id has a
            // value.
            values.Put(COLUMN_PUBLEVEL2, EnsurePrefixed(publevel1id, publevel2id));

            return values;
        }
    }
}
