/*
 * Maps an app setup document's title, language and html onto ContentValues keyed by the column
 * constants, for storage in the appsetupdocument table.
 */
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class AppSetupDocument
    {
        public const string TABLE = "appsetupdocument";

        // Labels Table Columns names
        public const string COLUMN_ID = "id";
        public const string COLUMN_TITLE = "title";
        public const string COLUMN_LANGUAGE = "language";
        public const string COLUMN_HTML = "html";

        public string language;
        public string title;
        public string html;

        public ContentValues getContentValues()
        {
            // No value is put for COLUMN_ID, because the class has no id field; only the three
            // text fields are written.
            var values = new ContentValues();
            values.Put(COLUMN_TITLE, title);
            values.Put(COLUMN_LANGUAGE, language);
            values.Put(COLUMN_HTML, html);

            return values;
        }
    }
}
