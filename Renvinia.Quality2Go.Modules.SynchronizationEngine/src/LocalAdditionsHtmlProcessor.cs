/*
 * Adds local additions, HTML fragments stored in the localaddition table, into a document's HTML
 * for the organization levels in the current search profile. The constructor subscribes to the
 * profile service, and every profile it publishes replaces the level ids. Process uses the most
 * recent ids, queries the additions for the document and those levels, and builds a readable path
 * for each addition by walking orglevel parent links. ApplyLocalAdditions then appends a style
 * block and inserts each addition, wrapped in a fieldset, after its anchor or at the start of the
 * document. Until a profile with levels has been published, Process returns the HTML unchanged.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using Contracts.Profile;
    using Serilog;
    using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

    internal class LocalAdditionsHtmlProcessor : IHtmlProcessor
    {
        private readonly SqliteDatabase _database;
        private readonly IProfileService _profileService;
        private readonly ILogger _logger;

        /// <summary>
        /// Replaced as a whole on each profile update and read by Process. It is null before the
        /// first update, and also when the published affiliation is null.
        /// </summary>
        private IReadOnlyList<String> _validForLevelIds;

        public LocalAdditionsHtmlProcessor(SqliteDatabase database, IProfileService profileService, ILogger logger)
        {
            this._database = database ?? throw new ArgumentNullException(nameof(database));
            this._profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this._profileService.ConnectSearchProfile().Subscribe(affiliation => this.SetupValidForLevels(affiliation?.Primary.Levels));
        }

        internal void SetupValidForLevels(IReadOnlyList<String> validForLevelIds) => this._validForLevelIds = validForLevelIds;

        public async Task<String> Process(String documentId, String html)
        {
            if (this._validForLevelIds == null || !this._validForLevelIds.Any())
            {
                return html;
            }

            // Builds one placeholder per level id. For example, two ids give "validfor = ? OR
            // validfor = ?", matched by the parameters [documentId, id1, id2] built below.
            var where = this._validForLevelIds.Aggregate("", (soFar, current) =>
                soFar == "" ? "validfor = ?" : soFar + " OR validfor = ?");

            var sql = $"SELECT additionid, html, validfor FROM localaddition WHERE docid = ? AND ({where})";

            var localAdditionsForDocument = await this._database.ExecuteWithReader(
                    sql,
                    new Object[] { documentId }.Concat(this._validForLevelIds).ToArray(),
                    reader => new LocalAddition
                    {
                        AdditionId = reader.GetString(0),
                        EncodedHtml = reader.GetString(1),
                        ValidForId = reader.GetString(2),
                    },
                    rowList => rowList.ToImmutableList()
                ).ConfigureAwait(false);

            if (!localAdditionsForDocument.Any())
            {
                return html;
            }

            foreach (var addition in localAdditionsForDocument)
            {
                addition.ValidForCompleteText = "";
                var validForId = addition.ValidForId;
                // Climbs from the addition's level to the root, putting each level's name in front
                // of the text. For example, C with parent B, whose parent is A, ends as "A > B >
                // C". The row callback moves validForId to the parent id, which is how the loop
                // advances; a missing row sets it to null, which ends the loop after a warning.
                while (!String.IsNullOrWhiteSpace(validForId))
                {
                    var localLevelName =
                      await this._database.ExecuteWithReader(
                             "SELECT name, parentid FROM orglevel WHERE _id = ?",
                             new Object[] { validForId },
                             reader => new { Name = reader.GetString(0), ParentId = reader.GetString(1) },
                             rowList =>
                             {
                                 if (rowList.Count == 0)
                                 {
                                     this._logger.Warning("Parent organization with id {id} couldn't be found", validForId);
                                     validForId = null;
                                     return null;
                                 }

                                 var orgLevel = rowList.First();
                                 validForId = orgLevel.ParentId;
                                 return orgLevel.Name;
                             }
                         ).ConfigureAwait(false);

                    if (localLevelName != null)
                    {
                        addition.ValidForCompleteText = localLevelName + (addition.ValidForCompleteText == "" ? "" : " > ") + addition.ValidForCompleteText;
                    }
                }
            }

            return this.ApplyLocalAdditions(html, localAdditionsForDocument);
        }

        /// <summary>
        /// The style block is added to the end once, and then the additions are inserted one at a
        /// time. Later anchor and tag searches therefore run on HTML that already contains the
        /// earlier insertions.
        /// </summary>
        internal String ApplyLocalAdditions(String html, ImmutableList<LocalAddition> additions)
        {
            var css = "\n<style>\n.local {\n\tborder: 1px solid #E6E6E6;\n\tmargin: 10px 0;\n\tpadding:5px;\n\tborder-radius: 7px;\n}\n.locallevel1 {\n\tbackground-color: #CEEFFF;\n}\n.locallevel2 {\n\tbackground-color: #FFFFCC;\n}\n.local legend {\n\tfont-weight: normal;\n\tfont-size: 11px;\n}\n</style>";

            html += css;
            foreach (var la in additions)
            {
                var locallevel = "locallevel1";
                // A ">" in the path means the level has at least one parent, and such additions
                // get the second background style.
                if (la.ValidForCompleteText.Contains(">")) locallevel = "locallevel2";
                var lahtmlDecoded = la.EncodedHtml;
                lahtmlDecoded = DatabaseFormatUtilities.DecodeAndExpand(la.EncodedHtml);

                var localHtml = "<fieldset class=\"local " + locallevel + "\"><legend>Lokal tilføjelse for " + la.ValidForCompleteText + "</legend><div>" + lahtmlDecoded + "</div></fieldset>";
                var anchor = "<a name=\"" + la.AdditionId + "\"></a>";
                var insertPos = -1;
                var nextTagInd = -1;
                // The addition is placed after its named anchor. If the document contains any
                // collapsible-item-body marker, it moves to just after the next such opening tag,
                // or else after the next </h1>. Otherwise it moves after the next </h2>, or else
                // the next </h1>. If none of those tags follows, it stays right after the anchor.
                var ind1 = html.IndexOf(anchor);
                if (ind1 > -1)
                {
                    insertPos = ind1 + anchor.Length;
                    if (html.IndexOf("collapsible-item-body") > -1)
                    {
                        nextTagInd = html.IndexOf("collapsible-item-body\">", insertPos);
                        var tagLength = 23;
                        if (nextTagInd == -1)
                        {
                            nextTagInd = html.IndexOf("</h1>", insertPos);
                            tagLength = 5;
                        }

                        if (nextTagInd > -1)
                        {
                            // 23 is the length of collapsible-item-body">, so insertion happens
                            // just after the tag. For the "</h1>" fallback the offset is 5.
                            insertPos = nextTagInd + tagLength;
                        }
                    }
                    else
                    {
                        nextTagInd = html.IndexOf("</h2>", insertPos);
                        if (nextTagInd == -1)
                        {
                            nextTagInd = html.IndexOf("</h1>", insertPos);
                        }

                        if (nextTagInd > -1)
                        {
                            insertPos = nextTagInd + 5;
                        }
                    }
                }

                if (insertPos > -1)
                {
                    html = html.Substring(0, insertPos) + localHtml + html.Substring(insertPos);
                }
                else
                {
                    // An addition whose anchor is not in the HTML is put in front of everything
                    // else.
                    html = localHtml + html;
                }
            }

            return html;
        }

        /// <summary>
        /// One addition row, plus the level path that Process builds before the addition is
        /// inserted.
        /// </summary>
        internal class LocalAddition
        {
            public String AdditionId { get; set; }
            public String EncodedHtml { get; set; }
            public String ValidForId { get; set; }
            public String ValidForCompleteText { get; set; }
        }

        internal class OrgLevel
        {
            public String Id { get; set; }
            public String Name { get; set; }
        }
    }
}
