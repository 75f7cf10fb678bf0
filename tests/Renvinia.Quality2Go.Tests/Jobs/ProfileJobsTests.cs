/*
 * Drives the app end to end: each test runs a scripted Phone against a local Backend, then checks
 * the screen text printed after chosen commands and the JSON state the back end keeps. Scripts
 * built with LoggedIn begin with the same sign-in steps, so their control indexes assume the app
 * is already past login. The favourites test runs two scripts on one Phone, and the second run
 * must still see the first run's change.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Renvinia.Quality2Go.Tests.Jobs
{
    public class ProfileJobsTests
    {
        /// <summary>
        /// Signs in as anna by typing into the first two fields and tapping control 4, then waits
        /// for the app to settle before the given commands. For example, LoggedIn("tap Profile")
        /// yields seven commands.
        /// </summary>
        private static string[] LoggedIn(params string[] commands) =>
            new[] { "wait 2800", "type 1 anna", "type 2 anna123", "tap 4", "wait", "wait 1200" }.Concat(commands).ToArray();

        /// <summary>
        /// Reads state.json afresh on each call, so an assertion sees what the server holds at that
        /// moment, not what the app shows.
        /// </summary>
        private static JsonNode State(Backend backend) =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(backend.StateDir, "state.json")));

        [Fact]
        public void FavoriteAddedOnItsDocumentPageIsListedStoredAndRemovedAfterARestart()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            var output = phone.Run(LoggedIn("tap Wound care", "tap ☆", "wait 1500", "tab Favorites", "wait"));

            // The filled star shows the document is now a favourite, and the server must also
            // record it as D4 under anna.
            Assert.Contains("[4] Button: ★", Phone.ScreenAfter(output, "wait 1500"));
            Assert.Contains("Wound care", Phone.ScreenAfter(output, "wait"));
            Assert.Contains("\"D4\"", State(backend)["favorites"]["anna"].ToJsonString());

            // A second run on the same Phone starts the app again, and the favourite must come
            // back. Tapping control 6 on the Favorites tab then removes it, both on the server and
            // in the phone's own favorites.User.json.
            output = phone.Run("wait 3000", "tab Favorites", "wait", "tap 6", "wait 1500");

            Assert.Contains("[5] DocumentRefNodeView: Wound care", Phone.ScreenAfter(output, "wait"));
            Assert.DoesNotContain("Wound care", Phone.ScreenAfter(output, "wait 1500"));
            Assert.DoesNotContain("\"D4\"", State(backend)["favorites"]["anna"].ToJsonString());
            Assert.DoesNotContain("\"D4\"", File.ReadAllText(Path.Combine(phone.DataDir, "home", "favorites.User.json")));
        }

        [Fact]
        public void PrivateNotesAreWrittenEditedAndDeletedOnTheServer()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(LoggedIn(
                "tap Hand hygiene", "tap 9",
                "tap New note", "type 2 Use the pump by the door.", "tap Save note", "wait 500",
                "tap Procedure", "tap Gloves are in the blue cabinet.", "type 2 Gloves are in the green cabinet.", "tap Save note",
                "tap Purpose", "tap Use the pump by the door.", "tap Delete note", "wait 700"));

            // Control 9 opens the notes, which already hold a Procedure note from the server. The
            // new Purpose note appears once it is saved.
            Assert.Contains("Procedure | Gloves are in the blue cabinet.", Phone.ScreenAfter(output, "tap 9"));
            Assert.Contains("Purpose | Use the pump by the door.", Phone.ScreenAfter(output, "wait 500"));
            var screen = Phone.ScreenAfter(output, "wait 700");
            Assert.Contains("Procedure | Gloves are in the green cabinet.", screen);
            Assert.DoesNotContain("pump", screen);
            // After one note is edited and the other deleted, the server keeps exactly one note
            // for anna: section s2 with the edited text.
            var note = Assert.Single(State(backend)["notes"]["anna"].AsArray());
            Assert.Equal("s2", (string)note["SectionId"]);
            Assert.Equal("Gloves are in the green cabinet.", (string)note["Text"]);
        }

        [Fact]
        public void TasksAreRejectedWithTheCommentAndSignedAndLeaveTheList()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(LoggedIn(
                "tap Profile", "tap 4", "wait",
                "tap Sepsis screening", "wait", "tap Reject", "type 1 Add the lactate threshold.", "tap 3", "wait 2500",
                "tap Wound care", "wait", "tap Sign", "tap 2", "wait 3000"));

            // The confirmation asks for a comment under the document title, which is marked as a
            // draft.
            var confirmation = Phone.ScreenAfter(output, "tap Reject");
            Assert.Contains("Sepsis screening (draft)\nComment\n", confirmation);
            var screen = Phone.ScreenAfter(output, "wait 3000");
            // Both tasks have left the list, so the tasks page shows no document entries. The
            // server got the rejection of D5, with code R and its comment, before the signature
            // for D4.
            Assert.StartsWith("> wait 3000\n==== TasksPage", screen);
            Assert.DoesNotContain("DocumentRefNodeView", screen);
            var results = State(backend)["results"].AsArray();
            Assert.Equal(2, results.Count);
            Assert.Equal(("D5", "R", "Add the lactate threshold."), ((string)results[0]["doc"], (string)results[0]["code"], (string)results[0]["comment"]));
            Assert.Equal(("D4", "SignForDocument"), ((string)results[1]["doc"], (string)results[1]["type"]));
        }

        [Fact]
        public void ARejectionThatTheServerRefusesStaysDoneThroughTheNextSync()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            // Task results go to an address the back end has no route for, while the task list is served.
            foreach (var file in new[] { "Preferences.json", "Preferences.AppSetup.json" })
            {
                var path = Path.Combine(phone.DataDir, file);
                // Only the base URL followed directly by a closing quote is replaced, so longer
                // URLs that merely start with it keep their address.
                File.WriteAllText(path, File.ReadAllText(path).Replace(backend.Url("") + "\"", backend.Url("gone/") + "\""));
            }
            var output = phone.Run(LoggedIn(
                "tap Profile", "tap 4", "wait",
                "tap Sepsis screening", "wait", "tap Reject", "type 1 Add the lactate threshold.", "tap 3", "wait 4000"));

            var screen = Phone.ScreenAfter(output, "wait 4000");
            // Although the server refused the result, the task stays off the list. Its comment is
            // still kept in the phone's home/tasks.json.
            Assert.StartsWith("> wait 4000\n==== TasksPage", screen);
            Assert.DoesNotContain("Sepsis screening", screen);
            Assert.Contains("Add the lactate threshold.", File.ReadAllText(Path.Combine(phone.DataDir, "home", "tasks.json")));
        }

        [Fact]
        public void ProfileShowsTheUserAndAffiliationFromTheServerAndOpensShiftsAndContacts()
        {
            using var backend = new Backend();
            var output = new Phone(backend).Run(LoggedIn("tap Profile", "wait", "tap 5"));

            var profile = Phone.ScreenAfter(output, "wait");
            Assert.Contains("==== ProfilePage ====", profile);
            // The profile shows the user name, then the department and hospital from the server.
            // Control 5 opens a page with an empty title listing Shifts and contacts.
            Assert.Contains("anna\nEmergency Department, North Hospital\n", profile);
            Assert.Contains("==== SearchProfileSettingsPage ====\n<- Title: \n----\nShifts and contacts", Phone.ScreenAfter(output, "tap 5"));
        }
    }
}
