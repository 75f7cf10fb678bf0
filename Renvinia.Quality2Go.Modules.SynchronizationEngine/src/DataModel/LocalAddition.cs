/*
 * Holds a local addition attached to a document and converts it into ContentValues for the
 * localaddition table.
 */
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;


namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class LocalAddition
    {
        public const string TABLE = "localaddition";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_DOCID = "docid";
        public const string COLUMN_ADDITIONID = "additionid";
        public const string COLUMN_ADDITIONNAME = "additionname";
        public const string COLUMN_HTML = "html";
        public const string COLUMN_VALIDFOR = "validfor";

        public string ownId;
        public string docId;
        public string additionName;
        public string additionId;
        public string html;
        public string validFor;
        public string lastmodified;
        public bool modified;
  
        /// <summary>
        /// ownId fills the _id column and docId fills the docid column. lastmodified and modified
        /// are not written, and every value is passed to Put unchanged, null included.
        /// </summary>
        public ContentValues GetContentValues()
        {
            var values = new ContentValues();

            values.Put(COLUMN_ID, ownId);
            values.Put(COLUMN_DOCID, docId);
            values.Put(COLUMN_ADDITIONID, additionId);
            values.Put(COLUMN_ADDITIONNAME, additionName);
            values.Put(COLUMN_HTML, html);
            values.Put(COLUMN_VALIDFOR, validFor);

            return values;
        }
    }
}
