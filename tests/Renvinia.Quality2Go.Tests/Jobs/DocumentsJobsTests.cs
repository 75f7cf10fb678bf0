/*
 * End-to-end tests that start the back end on a data folder, drive the app on a phone harness with
 * scripts of steps (wait, type, tap, tab, waitfor, back), and check the screens printed after
 * chosen steps. Some tests also read the app's SQLite database. Numbered taps depend on the layout
 * of the screen before them, so the shared prefixes LoggedInAndSynced and SyncCollection fix the
 * starting screen for each script. One test reuses the same phone across several runs, so its
 * database carries over from one start to the next. That test also rewrites the served data and
 * stops the server partway through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Renvinia.Quality2Go.Tests.Jobs
{
    public class DocumentsJobsTests
    {
        // Logs in and waits for the start-up sync, which brings the documents valid for anna's ward
        // (Hand hygiene, Quickguide: gloves, Wound care), so the screens below are numbered alike.
        private static readonly string[] LoggedInAndSynced =
            { "wait 3000", "type 1 anna", "type 2 anna123", "tap 4", "waitfor Quickguide: gloves", "wait" };

        // From the documents list above: Download documents, Collections, the n-th collection, Apply, back.
        private static string[] SyncCollection(int n) => new[] { "tap 12", "tap 4", $"tap {n}", "tap 7", "tap 1" };

        [Fact]
        public void ChosenOrganisationsAndCollectionsAreSyncedThenRefreshedAndKeptWhenTheServerIsDown()
        {
            // A private copy lets this test rewrite documents.json without changing the data the
            // other tests serve.
            var data = CopyOfServedData();
            using var backend = new Backend(data);
            var phone = new Phone(backend);

            // Valid for: South Hospital > Medicine, applied on the branch and the root page; then the
            // collection Acute care, applied while a search matches no collection.
            var output = phone.Run(new[] { "wait 3000", "type 1 anna", "type 2 anna123", "tap 4", "waitfor Progress:", "waitfor Quickguide: gloves", "wait",
                "tap 12", "tap 2", "tap 2", "tap 3", "tap 8", "tap 4", "tap 4", "tap 3", "type Search xyz", "wait 1000", "tap Apply", "tap 1", "waitfor Cardiac arrest", "wait" });

            // The waitfor on "Progress:" catches the progress line shown while the start-up sync
            // runs.
            Assert.Matches(@"Progress: \d+ %", output);
            var documents = Phone.ScreenAfter(output, "wait");
            Assert.Matches(@"Last updated \d+/\d+/\d+ \d+:\d+", documents);
            Assert.Contains("Cardiac arrest | South Hospital, Medicine", documents);
            // Every level of the organisation tree is stored, including 0000, not only the branch
            // that was chosen.
            Assert.Equal(new[] { "0000", "NH01", "NH0101", "NH010101", "NH0102", "SH02", "SH0201", "SH0202" }, Query(phone, "SELECT _id FROM orglevel ORDER BY _id"));
            // The department chosen under Valid for is stored with valsync set to 1.
            Assert.Equal(new[] { "1" }, Query(phone, "SELECT valsync FROM orglevel WHERE _id = 'SH0201'"));
            // Each row is printed as id:sync with null shown as empty, so C2 is marked for sync
            // and C1 is stored without the mark.
            Assert.Equal(new[] { "C1:", "C2:1" }, Query(phone, "SELECT _id || ':' || ifnull(sync, '') FROM collection ORDER BY _id"));
            // The collection tree is stored packed, so it is unpacked before its category text can
            // be searched.
            Assert.Contains("Resuscitation", Unpack(Query(phone, "SELECT treejson FROM collection WHERE _id = 'C2'").Single()));
            Assert.Equal(new[] { "D1", "D2", "D3", "D4", "D5" }, Query(phone, "SELECT _id FROM document ORDER BY _id"));

            // The served document changes; the start-up sync of the next start brings it in.
            var documentsFile = Path.Combine(data, "documents.json");
            // Rewriting the file updates its write time, which makes the back end report the
            // documents as changed since the app's last sync.
            File.WriteAllText(documentsFile, File.ReadAllText(documentsFile).Replace("\"Quickguide: gloves\"", "\"Quickguide: gloves and aprons\""));
            // Running the same phone again starts the app with its earlier data, and its start-up
            // sync brings in the new name.
            output = phone.Run("waitfor gloves and aprons", "wait");
            Assert.Contains("Quickguide: gloves and aprons", Phone.ScreenAfter(output, "wait"));

            // Without the server the sync fails, says so in the log, and the synced documents stay.
            backend.Dispose();
            output = phone.Run("wait 20000");
            Assert.Contains("Synchronization failed", File.ReadAllText(Path.Combine(phone.DataDir, "android.log")));
            Assert.Contains("Cardiac arrest", Phone.ScreenAfter(output, "wait 20000"));
            // The five documents synced earlier are still in the database after the failed sync.
            Assert.Equal(5, Query(phone, "SELECT _id FROM document").Count);
        }

        [Fact]
        public void BrowsingCollectionAndCategoryOpensTheDocumentWithTemplateAttachmentAndLocalAddition()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(LoggedInAndSynced.Concat(SyncCollection(1)).Concat(new[]
            {
                "tap 11", "waitfor Hygiene | North Hospital", "tap Hygiene", "waitfor Basic hygiene", "tap Basic hygiene", "waitfor Hand hygiene", "tap Hand hygiene"
            }).ToArray());

            // The category screen of Basic hygiene also lists Wounds.
            Assert.Contains("Wounds", Phone.ScreenAfter(output, "waitfor Basic hygiene"));
            var document = Phone.ScreenAfter(output, "tap Hand hygiene");
            // Tapping the document opens the document page directly, with no screen in between.
            Assert.StartsWith("> tap Hand hygiene\n==== DocumentPage ====", document);
            Assert.Contains("Publisher: North Hospital", document);
            // The local addition for the user's ward appears under its own heading, followed by
            // its text.
            Assert.Contains("Lokal tilføjelse for North Hospital > Emergency Department\n", document);
            Assert.Contains("In the Emergency Department the dispensers are by each door.", document);
            // The attachment link is shown as a relative path under the document's id.
            Assert.Contains("link: hand hygiene poster -> 0/D1/$FILE/hygiene-poster.html", document);
        }

        [Fact]
        public void SearchAndFilterNarrowTheDocumentsAndAnUnmatchedSearchShowsTheEmptyState()
        {
            using var backend = new Backend();
            // The wait steps differ by a millisecond so each step text is unique and ScreenAfter
            // finds the screen of the intended step.
            var output = new Phone(backend).Run(LoggedInAndSynced.Concat(new[]
            {
                "type Search documents hands", "wait 1500", "type Search documents", "wait 1501",
                // Filter: document type Instruction, published by Emergency Department.
                "tap 14", "tap Instruction", "tap Published by", "tap 6", "tap Apply", "tap Show 1 results", "wait 1502",
                "type Search documents xyz", "wait 2000"
            }).ToArray());

            var searched = Phone.ScreenAfter(output, "wait 1500");
            Assert.Contains("Hand hygiene", searched);
            Assert.DoesNotContain("Wound care", searched);
            // Choosing the Instruction type already shows the count of matches before the
            // publisher is chosen.
            Assert.Contains("Show 2 results", Phone.ScreenAfter(output, "tap Instruction"));
            var filtered = Phone.ScreenAfter(output, "wait 1502");
            // Adding the publisher narrows the result to the single Instruction document, Wound
            // care.
            Assert.Contains("1 results\n", filtered);
            Assert.Contains("Wound care", filtered);
            Assert.DoesNotContain("Hand hygiene", filtered);
            Assert.Contains("No documents match your search.", Phone.ScreenAfter(output, "wait 2000"));
        }

        [Fact]
        public void QuickguidesEmergenciesAndADocumentLinkOpenTheSyncedDocuments()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(LoggedInAndSynced.Concat(new[]
            {
                "tab Quick guides", "waitfor Hygiene", "tap Hygiene", "waitfor Quickguide: gloves", "tap Quickguide: gloves", "tab Documents"
            }).Concat(SyncCollection(3)).Concat(new[]
            {
                "waitfor Cardiac arrest", "tap Emergency", "waitfor Cardiac arrest", "tap Cardiac arrest", "back", "back",
                "tap Hand hygiene", "tap hand hygiene poster"
            }).ToArray());

            Assert.Contains("Put on gloves.", Phone.ScreenAfter(output, "tap Quickguide: gloves"));
            Assert.Contains("==== EmergenciesPage ====", Phone.ScreenAfter(output, "tap Emergency"));
            Assert.Contains("Call 2222 , start compressions", Phone.ScreenAfter(output, "tap Cardiac arrest"));
            // The viewer's own switch (openDeviceBrowser) sends links to the device's browser, which signs
            // in on the server's form: the password is not in the address.
            var opened = Phone.ScreenAfter(output, "tap hand hygiene poster");
            // The browser gets the server's login address with the username and the attachment
            // path to return to.
            Assert.Matches(@"\[launcher\] open http://127\.0\.0\.1:\d+/names\.nsf\?login=&username=anna&redirectTo=.*hygiene-poster\.html", opened);
            // The password typed at login must not appear anywhere in the opened address.
            Assert.DoesNotContain("anna123", opened);
        }

        private static string CopyOfServedData()
        {
            // The data folder built beside the back end is the source, so its subfolders are
            // copied as well.
            var source = Phone.Output("stubs/Backend", "data");
            var copy = Phone.NewDir();
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copy, Path.GetRelativePath(source, file));
                // Files under docs/ and files/ need their subfolders created before copying.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            return copy;
        }

        /// <summary>
        /// The first column of each row the query gives on the phone's database, opened read-only.
        /// </summary>
        private static List<string> Query(Phone phone, string sql)
        {
            // Read-only mode keeps the queries from writing to the app's database. Without
            // pooling, the file is released when each query ends, before the phone runs again.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(phone.DataDir, "home", "appdata0.sqlite")};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var values = new List<string>();
            while (reader.Read())
                values.Add(reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0)));
            return values;
        }

        /// <summary>
        /// A packed column as the sync stores it: gzip, then base64.
        /// </summary>
        private static string Unpack(string packed)
        {
            // Packing is undone in reverse order: base64 is decoded first, then the gzip data is
            // decompressed and read as UTF-8.
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(packed)), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
