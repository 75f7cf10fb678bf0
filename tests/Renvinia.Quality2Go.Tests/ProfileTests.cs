/*
 * Unit tests for the profile module's syncers and managers, built from small fakes instead of the
 * running app. Fake<T> uses DispatchProxy to implement any interface by passing each call's method
 * name and arguments to a lambda, so a test answers only the members it needs and lets the rest
 * return null. Server is a message handler that its fake login service hands out for wrapping, so
 * each HTTP call is recorded and answered with a canned JSON reply. Asynchronous effects are
 * checked by polling with Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Profile;
using Renvinia.Quality2Go.Modules.Profile.DataModel;
using Serilog.Core;
using Xunit;
using TaskStatus = Renvinia.Quality2Go.Contracts.Profile.TaskStatus;

namespace Renvinia.Quality2Go.Tests
{
    public class ProfileTests
    {
        [Fact]
        public async Task FavoritesSyncerGoesOnPushingAfterAFailedPush()
        {
            var manager = new InMemoryFavoritesManager(Logger.None);
            var syncer = new RecordingSyncer(manager);
            await syncer.StartAsync();

            // RecordingSyncer throws for this id, standing in for a push the server refuses. The
            // pause is well above its 10 ms UpdateDelay, so D2 comes after the refused push rather
            // than alongside it.
            await manager.UpdateFavorite(FavoriteType.Document, "refused", true);
            await Task.Delay(200);
            await manager.UpdateFavorite(FavoriteType.Document, "D2", true);

            Assert.True(await Until(() => syncer.Added.Contains("D2")));
            syncer.Dispose();
        }

        [Fact]
        public async Task PersistedFavoritesOutlastARenewedLoginAndLeaveWithTheUser()
        {
            // This is a file-name prefix rather than a folder, since the syncer writes files such
            // as prefix + ".User.json". For that reason only the parent directory is created.
            var prefix = Path.Combine(Path.GetTempPath(), "q2g-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            var status = new BehaviorSubject<LoginStatus>(LoginStatus.Verified);
            // get_LoginStatus is the name DispatchProxy reports for the property getter. Both
            // members read the same subject, so OnNext changes what the syncer sees.
            var login = Fake<ILoginService>((name, _) => name switch
            {
                "get_LoginStatus" => status.Value,
                "ConnectLoginStatus" => status,
                _ => null,
            });
            var manager = new InMemoryFavoritesManager(Logger.None);
            var syncer = new PersistingFavoritesSyncer(Logger.None, manager, Environments(), login, prefix);
            await syncer.StartAsync();

            await manager.UpdateFavorite(FavoriteType.Document, "D4", true);
            // Going through Processing back to Verified renews the login. The favourite must
            // survive this, and the persisted file must appear.
            status.OnNext(LoginStatus.Processing);
            status.OnNext(LoginStatus.Verified);
            Assert.True(await Until(() => File.Exists(prefix + ".User.json")));
            Assert.Contains((FavoriteType.Document, "D4"), manager.Favorites);

            // Logging out must delete the persisted file and empty the in-memory favourites.
            status.OnNext(LoginStatus.None);
            Assert.True(await Until(() => !File.Exists(prefix + ".User.json") && manager.Favorites.Count == 0));
            syncer.Dispose();
        }

        [Fact]
        public async Task PersistedTasksLeaveWithTheUser()
        {
            var prefix = Path.Combine(Path.GetTempPath(), "q2g-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            var status = new BehaviorSubject<LoginStatus>(LoginStatus.Verified);
            // Only ConnectLoginStatus is answered here, unlike the favourites test, which also
            // answers get_LoginStatus.
            var login = Fake<ILoginService>((name, _) => name == "ConnectLoginStatus" ? status : null);
            var manager = new InMemoryTasksManager(Logger.None);
            var syncer = new PersistingTasksSyncer(Logger.None, manager, Environments(), login, prefix);
            await syncer.StartAsync();

            await manager.UpdateTasks(_ => new[] { new TaskModel(manager, "ApproveDocument", "D5", "q2g/drafts.nsf", "", "A", "R") });
            Assert.True(await Until(() => File.Exists(prefix + ".json") && File.ReadAllText(prefix + ".json").Contains("D5")));

            status.OnNext(LoginStatus.None);
            Assert.True(await Until(() => manager.Tasks.Count == 0));
            Assert.True(await Until(() => !File.Exists(prefix + ".json") || !File.ReadAllText(prefix + ".json").Contains("D5")));
            syncer.Dispose();
        }

        [Fact]
        public async Task ApprovalResultSendsTheCodeOfTheDecisionAndTheCommentOnlyOnRejection()
        {
            var server = new Server();
            var profile = Fake<IProfileService>((name, _) => name == "get_UserName" ? "anna" : null);
            var synchronizer = new ApproveTaskResultSynchronizer(Urls(), Logger.None, server.Login, profile);
            TaskModel Completed(Action<TaskModel> complete)
            {
                // The two codes after the empty field are the ones sent as submitCode: G on
                // approval and R on rejection.
                var task = new TaskModel(null, "ApproveDocument", "D5", "q2g/drafts.nsf", "", "G", "R");
                complete(task);
                return task;
            }

            var rejected = Completed(t => t.Reject(null, "Too vague"));
            await synchronizer.SyncTaskResult(rejected);
            var approved = Completed(t => t.Approve(null, "Fine"));
            await synchronizer.SyncTaskResult(approved);
            // The server still answers 200 OK, so the refusal lives only in the JSON body. Its msg
            // becomes the exception message, and the task stays CompletedByUser.
            server.Reply = "{\"success\":false,\"msg\":\"No open task\"}";
            var refused = Completed(t => t.Approve(null));

            Assert.Equal("No open task", (await Assert.ThrowsAsync<Exception>(() => synchronizer.SyncTaskResult(refused))).Message);
            // Only the first two requests are compared. The comment goes out as rejecttxt on a
            // rejection alone, so the approval's "Fine" is never sent. Null openagent and Status
            // values leave nothing after the equals sign.
            Assert.Equal(
                new[]
                {
                    "http://host/q2g/drafts.nsf/aUpdateInfoDoc?openagent=&id=D5&Status=&submitCode=R&user=anna&rejecttxt=Too vague",
                    "http://host/q2g/drafts.nsf/aUpdateInfoDoc?openagent=&id=D5&Status=&submitCode=G&user=anna",
                },
                server.Requests.Take(2));
            Assert.Equal((TaskStatus.ResultSyncedToCloud, TaskStatus.ResultSyncedToCloud, TaskStatus.CompletedByUser), (rejected.Status, approved.Status, refused.Status));
        }

        [Fact]
        public async Task PrivateNoteIsKeptUnsyncedWhenTheServerRefusesItAndDeletedWithEmptyText()
        {
            var folder = Path.Combine(Path.GetTempPath(), "q2g-tests", Guid.NewGuid().ToString("N"));
            var server = new Server { Reply = "{\"success\":false,\"msg\":\"Unknown document\"}" };
            var coordinator = Fake<ISyncCoordinator>((_, _) => null);
            var syncer = new PrivateNotesSyncer(Logger.None, Environments(), server.Login, Urls(), coordinator, folder);
            var manager = new PrivateNotesManager(Logger.None, coordinator, syncer, folder);

            await manager.UpdatePrivateNote(new PrivateNote("D1", "s1", "Purpose", "First", "", false));
            // With the server refusing, the note is still kept, only marked unsynced.
            Assert.False(Assert.Single(manager.GetPrivateNotes("D1").Data).Synced);

            server.Reply = "{\"success\":true}";
            await manager.UpdatePrivateNote(new PrivateNote("D1", "s1", "Purpose", "Second", "", false));
            var note = Assert.Single(manager.GetPrivateNotes("D1").Data);
            Assert.Equal(("Second", true), (note.Text, note.Synced));

            // Empty text deletes the note, both in memory and as its privatenotes/D1.json file.
            await manager.UpdatePrivateNote(new PrivateNote("D1", "s1", "Purpose", "", "", false));
            Assert.False(manager.GetPrivateNotes("D1").HasAny);
            Assert.False(File.Exists(Path.Combine(folder, "privatenotes", "D1.json")));
            // The request count and the position of the save pin down the exact sequence of calls
            // the syncer makes across the three updates.
            Assert.Equal(8, server.Requests.Count);
            Assert.Contains("action=save&docid=D1&sectionid=s1&sectionname=Purpose&text=Second", server.Requests[6]);
        }

        private static async Task<bool> Until(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, so about five seconds, then checks once more and
            // returns that last result.
            for (var tries = 0; tries < 100 && !condition(); tries++)
            {
                await Task.Delay(50);
            }
            return condition();
        }

        private static IEnvironmentManager Environments() =>
            Fake<IEnvironmentManager>((_, _) => Observable.Never<IEnvironmentSwitching>());

        private static IUrlProvider Urls() => Fake<IUrlProvider>((_, args) => Task.FromResult(new Uri(
            "http://host/" + args[1] + "?" + string.Join("&", ((ValueTuple<string, object>[])args[2]).Select(q => q.Item1 + "=" + q.Item2)))));

        private static T Fake<T>(Func<string, object[], object> answer)
        {
            // DispatchProxy generates a type that derives from FakeProxy and implements T, which
            // is why the cast to FakeProxy can attach the lambda.
            var fake = DispatchProxy.Create<T, FakeProxy>();
            ((FakeProxy)(object)fake).Answer = answer;
            return fake;
        }

        public class FakeProxy : DispatchProxy
        {
            public Func<string, object[], object> Answer { get; set; }

            /// <summary>
            /// Whatever the lambda returns becomes the method's result, so it must fit the return
            /// type of the member called.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args) => Answer(targetMethod.Name, args);
        }

        private sealed class RecordingSyncer : FavoritesSyncerBase
        {
            public RecordingSyncer(IFavoritesManager manager) : base(manager)
            {
            }

            public List<string> Added { get; } = new List<string>();

            public override TimeSpan UpdateDelay => TimeSpan.FromMilliseconds(10);

            protected override Task OnFavoriteAdded((FavoriteType type, string id) favorite)
            {
                if (favorite.id == "refused")
                {
                    // Imitates the exception an unauthorized HTTP response produces, so the test
                    // can check that the base class carries on after it.
                    throw new HttpRequestException("Response status code does not indicate success: 401 (Unauthorized).");
                }
                Added.Add(favorite.id);
                return Task.CompletedTask;
            }
        }

        /// <summary>The back end as a message handler: records each request and answers with Reply.</summary>
        private sealed class Server : HttpMessageHandler
        {
            /// <summary>
            /// The code under test asks the login service to wrap its handler. Answering with this
            /// Server routes all of that code's HTTP traffic here.
            /// </summary>
            public Server() => Login = Fake<ILoginService>((name, _) => name == "WrapHttpMessageHandler" ? this : null);

            public ILoginService Login { get; }

            public string Reply { get; set; } = "{\"success\":true,\"msg\":\"\"}";

            public List<string> Requests { get; } = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Requests are stored unescaped so assertions can compare readable text such as
                // "rejecttxt=Too vague".
                Requests.Add(Uri.UnescapeDataString(request.RequestUri.ToString()));
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Reply) });
            }
        }
    }
}
