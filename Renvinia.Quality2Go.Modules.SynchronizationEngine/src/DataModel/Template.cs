/*
 * Holds a template's id, name, modification time and image name, and copies all four unchanged
 * into ContentValues for the template table. modified is not written.
 */
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class Template
    {
        public const string TABLE = "template";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_TEMPLATENAME = "templatename";
        public const string COLUMN_MODIFIEDTIME = "modifiedtime";
        public const string COLUMN_IMAGENAME = "imagename";

        public string id;
        public string templatename;
        public string modifiedtime;
        public string imagename;
        public bool modified;

        public ContentValues getContentValues()
        {
            var values = new ContentValues();
            // There is no trimming or null check, so null fields are passed to Put as they are.
            values.Put(COLUMN_ID, id);
            values.Put(COLUMN_TEMPLATENAME, templatename);
            values.Put(COLUMN_MODIFIEDTIME, modifiedtime);
            values.Put(COLUMN_IMAGENAME, imagename);

            return values;
        }
    }
}
