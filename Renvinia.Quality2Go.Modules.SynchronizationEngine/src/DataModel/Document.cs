/*
 * Defines a document and its sections, and converts a document into ContentValues for the document
 * table. GetContentValues copies most fields one to one, normalizes the quick guide category pair
 * and stores the sections as JSON. The logger it receives is used only to warn about a mismatched
 * category pair. GetLevels joins the unit, department and ward level strings into one
 * semicolon-terminated string, and Clone makes a shallow copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    /// <summary>
    /// An id and name pair. Document keeps a list of these and stores it as JSON in the sections
    /// column.
    /// </summary>
    public class Section
    {
        public string id;
        public string name;
    }

    public class Document
    {
        public const string TABLE = "document";

        // Labels Table Columns names
        public const string COLUMN_ID = "_id";
        public const string COLUMN_NAME = "name";
        public const string COLUMN_FAVORITE = "favorite";
        public const string COLUMN_AUTHOR = "author";
        public const string COLUMN_PUBLISHER = "publisher";
        public const string COLUMN_LASTMODIFIED = "lastmodified";
        public const string COLUMN_FAVORITE_VALCOMPANY = "favoritevalcompany";
        public const string COLUMN_FAVORITE_VALDEPARTMENT = "favoritevaldepartment";
        public const string COLUMN_VERSION = "version";
        public const string COLUMN_TEMPLATE = "template";
        public const string COLUMN_EMERGENCY_CATEGORY = "emergencycategory";
        public const string COLUMN_EMERGENCY_CATEGORY_ID = "emergencycategoryid";
        public const string COLUMN_APPROVER_1 = "approver1";
        public const string COLUMN_APPROVER_EXTRA = "approverextra";
        public const string COLUMN_APPROVER_2 = "approver2";
        public const string COLUMN_VALID_FROM = "validfrom";
        public const string COLUMN_REVISION_DATE = "revisiondate";
        public const string COLUMN_SEND_REVISIONS_TO = "sendrevisionsto";
        public const string COLUMN_DESCRIPTION = "description";
        public const string COLUMN_KEYWORDS = "keywords";
        public const string COLUMN_SHOW_AUTHOR = "showauthor";
        public const string COLUMN_SECTIONS = "sections";
        public const string COLUMN_QUICKGUIDE_CATEGORY = "quickguidecategory";
        public const string COLUMN_QUICKGUIDE_CATEGORY_ID = "quickguidecategoryid";

        // only for internal lokation usage                
        public const string COLUMN_PUBLEVEL1 = "publevel1";
        public const string COLUMN_PUBLEVEL2 = "publevel2";
        public const string COLUMN_HTML = "html";
        public const string COLUMN_STATUS = "status";

        /// <summary>
        /// The department, ward and unit level strings are not written to ContentValues; GetLevels
        /// is the only code that reads them.
        /// </summary>
        public string departmentlevels;
        public string publevel1id;
        public string publevel2id;
        public bool modified;
        public string wardlevels;
        public string author;
        public string name;
        public string html;
        public string unitlevels;
        public string version;
        public string id;
        public string publisher;
        public string lastmodified;
        public string template;
        public string emergencycategory;
        public string emergencycategoryid;
        public string quickguidecategory;
        public string quickguidecategoryid;

        /// <summary>
        /// These fields feed columns whose names differ: godkender1, godkenderekstra and godkender2
        /// go to the approver columns, startdato to validfrom, revisionsdato to revisiondate,
        /// revisionsendtil to sendrevisionsto, emneord to keywords and visforfatter to showauthor.
        /// </summary>
        public string godkender1;
        public string godkenderekstra;
        public string godkender2;
        public string revisionsdato;
        public string startdato;
        public string revisionsendtil;
        public string description;
        public string emneord;
        public string visforfatter;
        public string status;
        public List<Section> sections;
        
        public ContentValues GetContentValues(ILogger logger)
        {
            var values = new ContentValues();
            values.Put(COLUMN_ID, id);
            values.Put(COLUMN_NAME, name);
            // publisher must be non-null because Trim is called on it; the other fields are passed
            // to Put as they are, null included.
            values.Put(COLUMN_PUBLISHER, publisher.Trim());
            values.Put(COLUMN_AUTHOR, author);
            values.Put(COLUMN_LASTMODIFIED, lastmodified);
            values.Put(COLUMN_VERSION, version);
            values.Put(COLUMN_TEMPLATE, template);
            values.Put(COLUMN_PUBLEVEL1, publevel1id);
            values.Put(COLUMN_PUBLEVEL2, publevel2id);
            values.Put(COLUMN_HTML, html);
            values.Put(COLUMN_EMERGENCY_CATEGORY, emergencycategory);
            values.Put(COLUMN_EMERGENCY_CATEGORY_ID, emergencycategoryid);
            // If either quick guide value is null, empty or whitespace, both columns are cleared
            // together, so a name is never stored without its id.
            if (string.IsNullOrWhiteSpace(quickguidecategory) || string.IsNullOrWhiteSpace(quickguidecategoryid))
            {
                values.Put(COLUMN_QUICKGUIDE_CATEGORY, null);
                values.Put(COLUMN_QUICKGUIDE_CATEGORY_ID, null);
            }
            else if (quickguidecategory.Count(c => c == ';') != quickguidecategoryid.Count(c => c == ';'))
            {
                logger.Warning("Document with ID {Id} has quickguide category fields that different numbers of semicolons (QuickguideCategoryId: {QuickguideCategoryId}, QuickguideCategoryName: {QuickguideCategoryName}).", 
                    id, quickguidecategoryid, quickguidecategory);
                values.Put(COLUMN_QUICKGUIDE_CATEGORY, null);
                values.Put(COLUMN_QUICKGUIDE_CATEGORY_ID, null);
            }
            else
            {
                // Both values get a leading and a trailing semicolon, so every entry, including
                // the first and last, sits between two semicolons. Example: "A;B" and "1;2" are
                // stored as ";A;B;" and ";1;2;".
                values.Put(COLUMN_QUICKGUIDE_CATEGORY, ";" + quickguidecategory + ";");
                values.Put(COLUMN_QUICKGUIDE_CATEGORY_ID, ";" + quickguidecategoryid + ";");
            }
            values.Put(COLUMN_APPROVER_1, godkender1);
            values.Put(COLUMN_APPROVER_EXTRA, godkenderekstra);
            values.Put(COLUMN_APPROVER_2, godkender2);
            values.Put(COLUMN_VALID_FROM, startdato);
            values.Put(COLUMN_REVISION_DATE, revisionsdato);
            values.Put(COLUMN_SEND_REVISIONS_TO, revisionsendtil);
            values.Put(COLUMN_DESCRIPTION, description);
            values.Put(COLUMN_KEYWORDS, emneord);
            values.Put(COLUMN_SHOW_AUTHOR, visforfatter);
            values.Put(COLUMN_STATUS, status);
            // Newtonsoft serializes the section list as a JSON array; a null list becomes the text
            // null.
            values.Put(COLUMN_SECTIONS, JsonConvert.SerializeObject(sections));

            return values;
        }

        /// <summary>
        /// Joins the non-empty level strings in unit, department, ward order, each followed by a
        /// semicolon. Example: unit "u", department "" and ward "w" give "u;w;"; if all three are
        /// empty the result is an empty string.
        /// </summary>
        public string GetLevels()
        {
            var levels = "";
            // Each of the three fields must be non-null because Equals is called on it.
            // Whitespace-only strings are not treated as empty.
            if (!unitlevels.Equals(""))
            {
                levels = levels + unitlevels + ";";
            }
            if (!departmentlevels.Equals(""))
            {
                levels = levels + departmentlevels + ";";
            }
            if (!wardlevels.Equals(""))
            {
                levels = levels + wardlevels + ";";
            }
            return levels;
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares the same sections list
        /// instance with the original.
        /// </summary>
        public Document Clone() => (Document) MemberwiseClone();
    }
}
