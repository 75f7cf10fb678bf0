using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Renvinia.Quality2Go.Tests.Jobs
{
    public class SettingsJobsTests
    {
        /// <summary>
        /// Shared prefix for every job: after the start wait, credentials go into fields 1 and 2, 4
        /// logs in, and the documents page must appear.
        /// </summary>
        private static readonly string[] LogIn = { "wait 3000", "type 1 ben", "type 2 ben123", "tap 4", "waitfor DocumentsMainPage", "wait" };

        [Fact]
        public void SettingsChooseDownloadsSearchProfileAndStartTabAndShowAboutAndHelp()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            // Run plays the steps in order and returns the whole transcript, which ScreenAfter
            // cuts per step.
            var output = phone.Run(LogIn.Concat(new[]
            {
                // Download documents > Valid for > North Hospital; the next sync brings its documents.
                "tap Profile", "wait", "tap 3", "wait", "tap 2", "wait", "tap 1", "wait", "tap 1", "tap Apply", "tap Apply", "back",
                "tap syncing", "back", "waitfor Quickguide: gloves", "wait", "tap Profile",
                // Search profile: North Hospital instead of ben's Medicine, South Hospital.
                "tap 5", "tap 4", "waitfor Label: North Hospital", "tap North Hospital", "tap Apply",
                // Settings: start on Favorites.
                "tap 6", "tap 4", "waitfor Label: Favorites", "tap Favorites", "tap Apply",
                "tap 8", "back", "tap 7"
            }).ToArray());

            // ben's own affiliation (Medicine) is selected as well when a sync brought his profile after the organisations.
            Assert.Matches("Valid for\n  [12]\n", output);
            Assert.Contains("ben\nNorth Hospital", output);
            // Exact equality: only the organisation picked here remains, none of the user's
            // earlier ones.
            Assert.Equal("[[\"NH01\"]]", File.ReadAllText(Path.Combine(phone.DataDir, "home", "search-profile.json")));
            Assert.Contains("About Quality2Go", Phone.ScreenAfter(output, "tap 8"));
            Assert.Contains("Pick organisations and collections", Phone.ScreenAfter(output, "tap 7"));

            // Waiting for this guide ties the check to the sync started by "tap syncing".
            Assert.Contains("Quickguide: gloves", Phone.ScreenAfter(output, "waitfor Quickguide: gloves"));

            // A second run on the same phone shows Favorites selected, so the start tab setting
            // outlasts the first run.
            Assert.Contains("Tabs: Documents | *Favorites* | Quick guides", phone.Run("wait"));
        }

        [Fact]
        public void ResetAppShowsTheVersionAndSwitchesToTheTestEnvironmentWithTheDataErased()
        {
            // Copied to a fresh folder so the test backend's data can be edited without changing
            // what the other backend serves.
            var testData = Phone.NewDir();
            foreach (var file in Directory.GetFiles(Phone.Output("stubs/Backend", "data"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(testData, Path.GetRelativePath(Phone.Output("stubs/Backend", "data"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            var organisations = Path.Combine(testData, "organisation.json");
            // The renamed organisation marks data that can only come from the test backend.
            File.WriteAllText(organisations, File.ReadAllText(organisations).Replace("North Hospital", "Test Hospital"));
            using var backend = new Backend();
            using var testBackend = new Backend(testData);
            var phone = new Phone(backend);
            var setup = Path.Combine(phone.DataDir, "Preferences.AppSetup.json");
            // Replace hits every closing brace, so this relies on a flat JSON object; "}}" in the
            // interpolated string yields one brace.
            File.WriteAllText(setup, File.ReadAllText(setup).Replace("}", $",\"TestAppSetupEndpoint\":\"{testBackend.Url("q2g/admin.nsf/GetAppSetup")}\"}}"));

            // 4 opens the environment choice; the last wait gives the app time to return to the
            // login page.
            var output = phone.Run(LogIn.Concat(new[] { "tap Profile", "tap Reset app", "tap 4", "waitfor Label: Test", "tap Test", "tap Reset", "wait", "wait 2000" }).ToArray());

            Assert.Contains("1.0.1754+f73c51c054", Phone.ScreenAfter(output, "tap Reset app"));
            Assert.StartsWith("> wait 2000\n==== LoginPage ====", Phone.ScreenAfter(output, "wait 2000"));
            Assert.Contains("\"CurrentEnvironment\": \"Test\"", File.ReadAllText(Path.Combine(phone.DataDir, "Preferences.DefaultEnvironmentManager.json")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(phone.DataDir, "SecureStorage.json")));
            var preferences = File.ReadAllText(Path.Combine(phone.DataDir, "Preferences.json"));
            Assert.DoesNotContain("AskedToLoginAtStartup", preferences);
            Assert.Contains("\"ShowDebugMenu\": \"True\"", preferences);
            // This name comes only from the test backend, so the sync after reset used the test
            // endpoint.
            using var db = new SqliteConnection($"Data Source={Path.Combine(phone.DataDir, "home", "appdata1.sqlite")}");
            db.Open();
            using var query = new SqliteCommand("SELECT name FROM orglevel WHERE _id = 'NH01'", db);
            Assert.Equal("Test Hospital", query.ExecuteScalar());
        }

        [Fact]
        public void DebugMenuOpensOnlyWhenShowDebugMenuAllowsItAndTenTapsOnTheVersionAllowIt()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            var preferences = Path.Combine(phone.DataDir, "Preferences.json");
            // Same flat-object assumption: the key is added before every closing brace.
            File.WriteAllText(preferences, File.ReadAllText(preferences).Replace("}", ",\"ShowDebugMenu\":\"False\"}"));

            // Ten taps on the version label unlock the environment choice; 9 opens the debug menu
            // and 1 closes it before it is reopened.
            var output = phone.Run(LogIn.Concat(new[] { "tap Profile", "tap Reset app" })
                .Concat(Enumerable.Repeat("tap 1.0", 10))
                .Concat(new[] { "back", "tap 9", "toggle 2", "toggle 4", "tap 1", "tap 9" }).ToArray());

            Assert.DoesNotContain("Debug menu", Phone.ScreenAfter(output, "tap Profile"));
            var resetPage = Phone.ScreenAfter(output, "tap Reset app");
            Assert.Contains("1.0.1754.63292", resetPage);
            Assert.DoesNotContain("Select environment", resetPage);
            Assert.Contains("Select environment", Phone.ScreenAfter(output, "tap 1.0"));
            Assert.Contains("Debug menu", Phone.ScreenAfter(output, "back"));
            Assert.Contains("[2] CheckBox: [x]", Phone.ScreenAfter(output, "toggle 2"));
            // Opened again, the menu shows the stored flags: filtering and the document type filter.
            var reopened = Phone.ScreenAfter(output, "tap 9");
            Assert.Contains("[2] CheckBox: [x]", reopened);
            Assert.Contains("[4] CheckBox: [x]", reopened);
            Assert.Contains("\"EnableFiltering\": \"True\"", File.ReadAllText(preferences));
        }

        [Fact]
        public void ChangingTheCultureShowsTheSyncedTextsOfTheNewLanguageOnPagesBuiltAfterTheNextSync()
        {
            using var backend = new Backend();
            // The culture changes before the sync, so the texts synced next are those of gsw-CH.
            var output = new Phone(backend).Run(LogIn.Concat(new[]
            {
                "tap Profile", "tap 6", "back", "culture gsw-CH", "tap syncing", "back", "wait 1500", "wait",
                "tap Profile", "tap 6", "back", "tap 8", "back", "tap 7"
            }).ToArray());

            // The body text stays English throughout; only the synced heading changes.
            Assert.Contains("Settings\n[1] Button: <\nTo set a default start tab", output);
            // ScreenAfter on the repeated "tap 6" is expected to give the later, translated page.
            Assert.Contains("Einstellungen\n[1] Button: <\nTo set a default start tab", Phone.ScreenAfter(output, "tap 6"));
            Assert.Contains("Über Quality2Go", Phone.ScreenAfter(output, "tap 8"));
            Assert.Contains("Hilfe", Phone.ScreenAfter(output, "tap 7"));
        }

        [Fact]
        public void BackgroundWorkEnqueuedAtStartSyncsThroughTheAppsRunner()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);

            // "work" runs the background work enqueued at start; the localization file shows its
            // sync reached the backend.
            var output = phone.Run("work");

            Assert.Contains("work BackgroundSync: Success", output);
            Assert.True(File.Exists(Path.Combine(phone.DataDir, "home", "localization.json")));
        }

        [Fact]
        public void RenderersAndTouchesShowOnTheirPages()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(
                "wait 3000", "type 1 anna", "type 2 anna123", "tap 4", "waitfor Hand hygiene",
                "tap Hand hygiene", "wait", "tab Documents",
                "tap Profile", "tap Reset app", "tap 4", "wait 500", "tap 1.0", "wait 500");

            Assert.Contains("Rub hands with alcohol", Phone.ScreenAfter(output, "wait"));
            Assert.StartsWith("> tab Documents\n==== DocumentsMainPage ====", Phone.ScreenAfter(output, "tab Documents"));
            Assert.Contains("[2] Button: Log out", Phone.ScreenAfter(output, "tap Profile"));
            // Between the first "wait 500" and "tap 1.0" lies the screen before the version tap;
            // Production must show there and be gone afterwards.
            Assert.Contains("Label: Production", output.Split("> tap 1.0")[0].Split("> wait 500")[1]);
            Assert.DoesNotContain("Label: Production", Phone.ScreenAfter(output, "wait 500"));
        }

        [Fact]
        public void ToolkitViewsShowAfterItsInit()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(
                "wait 3000", "type 1 ben", "type 2 ben123", "tap 4", "waitfor Cardiac arrest",
                "tap Cardiac arrest", "wait", "tap 6", "tap New note", "type 2 Call 112 first", "tap Save note");

            Assert.Contains("StackLayout: Alarm", Phone.ScreenAfter(output, "tap 6"));
            Assert.Contains("[2] NoDecorationsEditor \"Edit note\": ", Phone.ScreenAfter(output, "tap New note"));
            Assert.Contains("StackLayout: Alarm | Call 112 first", Phone.ScreenAfter(output, "tap Save note"));
        }
    }
}
