/*
 * Tests the login flow at two levels. LoginJobsTests drives the whole app through a Phone bound to
 * a Backend, feeding it script lines such as typing into numbered fields, tapping items, going
 * back or waiting. Its assertions check the screen text that Phone.ScreenAfter cuts out of the
 * output for one command, and the files left in the phone's data folder. LoginRulesTests checks
 * CookieBasedLoginService against a one-request HttpListener on a free loopback port, and
 * LoginPageViewModel against small in-memory fakes of the login, navigation, connectivity and
 * storage services, with no app running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Navigation;
using ReactiveUI;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.MobileApp.Helpers;
using Renvinia.Quality2Go.Modules.Common;
using Renvinia.Quality2Go.Modules.Login;
using Renvinia.Quality2Go.Modules.Login.ViewModels;
using Serilog.Core;
using Xunit;

namespace Renvinia.Quality2Go.Tests.Jobs
{
    public class LoginJobsTests
    {
        // For 2 s after the start the syncers hold sync off, and while sync is prevented the login
        // service counts any credential as verified without asking the server (its offline rule).
        private const string AfterStart = "wait 3000";

        [Fact]
        public void LogInChecksTheFieldsAndThePasswordThenReachesTheMainPage()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            // AfterStart comes first so the login runs after the 2 s hold; without it the offline
            // rule would accept the wrong password and the invalid-credentials alert would never
            // show.
            var output = phone.Run(AfterStart, "type 1 anna", "tap 4", "back", "type 2 wrong", "tap LoginPage_LoginButtonText", "tap 1",
                "type 2 anna123", "tap LoginButtonText", "waitfor DocumentsMainPage");

            // ScreenAfter returns the output from that command's echoed line on, so Contains sees
            // the alert shown right after tapping with only a username typed.
            Assert.Contains("LoginPage_Alert_MissingCredentials", Phone.ScreenAfter(output, "tap 4"));
            Assert.Contains("LoginPage_Alert_InvalidCredentials", Phone.ScreenAfter(output, "tap LoginPage_LoginButtonText"));
            // StartsWith pins the page header directly after the echoed command, so the main page
            // must be the very next screen printed.
            Assert.StartsWith("> waitfor DocumentsMainPage\n==== DocumentsMainPage ====", Phone.ScreenAfter(output, "waitfor DocumentsMainPage"));
            // The verified password ends up in the phone's SecureStorage.json, which is plain
            // JSON, so the quoted value can be found in its text.
            Assert.Contains("\"anna123\"", File.ReadAllText(Path.Combine(phone.DataDir, "SecureStorage.json")));
        }

        [Fact]
        public void LogOutOnTheProfilePageClearsTheCredentialAndLeadsToTheLoginPage()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            var output = phone.Run(AfterStart, "type 1 anna", "type 2 anna123", "tap 4", "waitfor DocumentsMainPage", "wait", "tap Profile", "tap Log out", "tap Log in");

            // The profile page offers Log out while logged in and Log in once the credential is
            // cleared.
            Assert.Contains("Button: Log out", Phone.ScreenAfter(output, "tap Profile"));
            Assert.Contains("Button: Log in", Phone.ScreenAfter(output, "tap Log out"));
            Assert.StartsWith("> tap Log in\n==== LoginPage ====", Phone.ScreenAfter(output, "tap Log in"));
            // Both the username and the password anna123 contain anna, so this passes only if log
            // out removed the whole credential from the file.
            Assert.DoesNotContain("anna", File.ReadAllText(Path.Combine(phone.DataDir, "SecureStorage.json")));
        }

        [Fact]
        public void ForgotPasswordOpensItsPageWhoseBackButtonReturnsToTheLoginPage()
        {
            using var backend = new Backend();
            // tap 3 opens the forgot-password page from the login page and tap 1 is that page's
            // back button; no AfterStart wait is used, since neither step depends on sync.
            var output = new Phone(backend).Run("tap 3", "tap 1");

            Assert.StartsWith("> tap 3\n==== ForgotPasswordPage", Phone.ScreenAfter(output, "tap 3"));
            Assert.StartsWith("> tap 1\n==== LoginPage ====", Phone.ScreenAfter(output, "tap 1"));
        }

        [Fact]
        public void StartWithoutLoginWithAChosenHospitalAndDepartmentReachesTheMainPageLoggedOut()
        {
            using var backend = new Backend();
            // The organisations come with the start-up sync, 15 s after the start.
            var output = new Phone(backend).Run("wait 16000", "tap 5", "tap 1", "tap North Hospital", "wait 1000", "tap 2", "waitfor Select the department",
                "tap 1", "tap Emergency Department", "tap Use", "waitfor DocumentsMainPage", "wait", "tap Profile");

            // North Hospital's departments come after the choice; the button then names the step it takes.
            Assert.Contains("[2] Button: Next", Phone.ScreenAfter(output, "wait 1000"));
            // After tap 1 opens the department list, Surgery is listed as item 2.
            Assert.Contains("[2] Surgery", Phone.ScreenAfter(output, "tap 1"));
            var profile = Phone.ScreenAfter(output, "tap Profile");
            // The profile of a user who skipped login names the chosen department and hospital and
            // offers Log in as item 2.
            Assert.Contains("You are not logged in\nEmergency Department, North Hospital\n[2] Button: Log in", profile);
        }

        [Fact]
        public void SecondStartAfterALoginGoesStraightToTheMainPage()
        {
            using var backend = new Backend();
            var phone = new Phone(backend);
            phone.Run(AfterStart, "type 1 ben", "type 2 ben123", "tap 4", "waitfor DocumentsMainPage");

            // A Run with no script lines only prints the first screen; the credential stored by
            // the first run must lead straight to DocumentsMainPage, with no login page before it.
            Assert.StartsWith("==== DocumentsMainPage ====", phone.Run());
        }

        [Fact]
        public void AppVersionBelowEveryValidVersionShowsTheClosedPageWhichOpensTheStoreListing()
        {
            // The backend data is copied into a fresh folder, so appsetup.json can be rewritten
            // without touching the copy under stubs/Backend.
            var data = Phone.NewDir();
            var source = Phone.Output("stubs/Backend", "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(data, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            // Each call rereads the unchanged source file and replaces its exact text ["1.0"] with
            // the given JSON array, so every call overrides the previous one rather than stacking
            // edits.
            void ValidVersions(string versions) =>
                File.WriteAllText(Path.Combine(data, "appsetup.json"), File.ReadAllText(Path.Combine(source, "appsetup.json")).Replace("[\"1.0\"]", versions));
            using var backend = new Backend(data);
            var phone = new Phone(backend);

            // The app is 1.0: one valid version at or below it keeps it open.
            ValidVersions("[\"0.9\", \"2.0\"]");
            Assert.StartsWith("> wait 2000\n==== LoginPage ====", Phone.ScreenAfter(phone.Run("wait 2000"), "wait 2000"));

            // With only 2.0 valid, the 1.0 app is below every version; the same phone runs again
            // with its data from the first run kept, and waitfor holds until ClosedAppVersionPage
            // shows.
            ValidVersions("[\"2.0\"]");
            var output = phone.Run("waitfor ClosedAppVersionPage", "tap Download", "back");
            // The listing is opened for com.renvinia.q2s, the same package name
            // AppInfo.PackageName returns.
            Assert.Contains("[store] open listing com.renvinia.q2s", Phone.ScreenAfter(output, "tap Download"));
            // back leaves the closed page in place, so the app cannot be left for the login page.
            Assert.StartsWith("> back\n==== ClosedAppVersionPage ====", Phone.ScreenAfter(output, "back"));
        }
    }

    public class LoginRulesTests
    {
        /// <summary>
        /// Only a 200 answer that sets the DomAuthSessId cookie counts as Verified; a 200 with any
        /// other cookie is Unverified and a 401 with no cookie is Invalid.
        /// </summary>
        [Theory]
        [InlineData(200, "DomAuthSessId=s1", LoginStatus.Verified)]
        [InlineData(200, "Other=s1", LoginStatus.Unverified)]
        [InlineData(401, null, LoginStatus.Invalid)]
        public async Task LoginStatusFollowsTheSessionCookieOfTheServersAnswerAndLogOutClearsIt(int status, string cookie, LoginStatus expected)
        {
            // A TcpListener on port 0 gets a free port from the system; the port number is read
            // and the listener stopped at once so the HttpListener below can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // The server task answers exactly one request and returns the posted body, so the test
            // can check how the form was encoded.
            var body = Task.Run(async () =>
            {
                var context = await server.GetContextAsync();
                var posted = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                if (cookie != null)
                    context.Response.Headers.Add("Set-Cookie", cookie + "; Path=/");
                context.Response.StatusCode = status;
                context.Response.Close();
                return posted;
            });
            // Every collaborator is a local fake: Urls sends any request to the listener, Storage
            // keeps the credential in memory, and both the sync coordinator and the service share
            // one Preferences.
            var preferences = new Preferences();
            using var service = new CookieBasedLoginService(Logger.None, new Urls(new Uri(url + "names.nsf?login")), new Storage(), new Environments(),
                new DefaultSyncCoordinator(Logger.None, preferences), preferences);

            Assert.Equal(expected, await service.SetCredentialAsync("anna", "a&b"));
            // a&b is form-encoded as a%26b, so the ampersand does not split the password into a
            // new field.
            Assert.Equal("username=anna&password=a%26b", await body);
            // ClearCredential must reset the status to None and remove the stored credential
            // whatever the server answered.
            service.ClearCredential();
            Assert.Equal(LoginStatus.None, service.LoginStatus);
            Assert.Null(await service.GetCredentialAsync());
        }

        [Fact]
        public async Task LoginThatCannotReachTheServerEndsUnverified()
        {
            // The port is released before anything listens on it, so the login request finds no
            // server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/names.nsf?login";
            free.Stop();
            var preferences = new Preferences();
            using var service = new CookieBasedLoginService(Logger.None, new Urls(new Uri(url)), new Storage(), new Environments(),
                new DefaultSyncCoordinator(Logger.None, preferences), preferences);

            // An unreachable server ends Unverified, not Invalid; WaitAsync fails the test after
            // 30 s rather than letting a hung request stall it.
            Assert.Equal(LoginStatus.Unverified, await service.SetCredentialAsync("anna", "anna123").WaitAsync(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Each row sets the username, the connectivity level and the fake login's status, where
        /// null makes the fake throw as if the server gave no answer. A blank username alerts
        /// first, Offline alerts before any login call, Metered with no answer ends in the Failed
        /// alert, and only Verified completes.
        /// </summary>
        [Theory]
        [InlineData(" ", ConnectivityLevel.UnMetered, null, "LoginPage_Alert_MissingCredentials")]
        [InlineData("anna", ConnectivityLevel.Offline, null, "LoginPage_Alert_Offline")]
        [InlineData("anna", ConnectivityLevel.Metered, null, "LoginPage_Alert_Failed")]
        [InlineData("anna", ConnectivityLevel.UnMetered, LoginStatus.Invalid, "LoginPage_Alert_InvalidCredentials")]
        [InlineData("anna", ConnectivityLevel.UnMetered, LoginStatus.Unverified, "LoginPage_Alert_Failed")]
        [InlineData(" anna ", ConnectivityLevel.UnMetered, LoginStatus.Verified, null)]
        public async Task LoginPageAlertsOrCompletesByTheLoginsOutcome(string username, ConnectivityLevel connectivity, LoginStatus? status, string alert)
        {
            var login = new LoginService(status);
            var alerts = new List<string>();
            var completed = new List<LoginPageViewModel.LoginPageCompleted>();
            var viewModel = new LoginPageViewModel(new Navigation(), Logger.None, login, new Connectivity(connectivity))
            {
                Username = username,
                Password = "secret",
                LoginAlert = ReactiveCommand.Create<string>(alerts.Add),
                OnLoginCompleted = c =>
                {
                    completed.Add(c);
                    return Task.CompletedTask;
                }
            };

            // Login is exposed as a wider type; the cast reaches Execute, and awaiting the
            // observable it returns waits for one login to finish.
            await ((ReactiveCommand<Unit, Unit>)viewModel.Login).Execute();

            // An alert and a completion exclude each other: a row with an alert completes nothing,
            // and a row without one completes exactly once as Authenticated.
            Assert.Equal(alert == null ? new string[0] : new[] { alert }, alerts);
            Assert.Equal(alert == null ? new[] { LoginPageViewModel.LoginPageCompleted.Authenticated } : new LoginPageViewModel.LoginPageCompleted[0], completed);
            // The fake keeps the username it was given, so null proves no login was attempted, and
            // anna for the row typed as " anna " shows the name is trimmed before the call.
            Assert.Equal(alert is "LoginPage_Alert_MissingCredentials" or "LoginPage_Alert_Offline" ? null : "anna", login.Username);
        }

        /// <summary>
        /// Returns itself for any shared name, so scoped and unscoped reads use this one
        /// EmptyPreferences instance.
        /// </summary>
        private sealed class Preferences : EmptyPreferences, IPreferences
        {
            public IScopedPreferences WithSharedName(string sharedName) => this;
        }

        /// <summary>
        /// Holds values in memory only; removing a missing key does nothing, and SetAsync accepts
        /// null, while Xamarin.Essentials' SecureStorage.SetAsync throws on it.
        /// </summary>
        private sealed class Storage : ISecureStorage
        {
            private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

            public Task<string> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

            public void Remove(string key) => _values.TryRemove(key, out _);

            public void RemoveAll() => _values.Clear();

            public Task SetAsync(string key, string value)
            {
                _values[key] = value;
                return Task.CompletedTask;
            }
        }

        private sealed class Urls : IUrlProvider
        {
            private readonly Uri _url;

            public Urls(Uri url) => _url = url;

            /// <summary>
            /// Ignores endpoint, path and query and always returns the one URL given, so every
            /// request goes to the test's address.
            /// </summary>
            public Task<Uri> GetAsync(BaseEndpoint baseEndpoint, string path = null, params (string key, object value)[] queryString) => Task.FromResult(_url);
        }

        /// <summary>
        /// Stays on Production; a switch completes at once and none is ever announced.
        /// </summary>
        private sealed class Environments : IEnvironmentManager
        {
            public AppEnvironment CurrentEnvironment => AppEnvironment.Production;

            public IObservable<IEnvironmentSwitching> ConnectSwitchingEnvironment() => Observable.Never<IEnvironmentSwitching>();

            public Task SwitchEnvironmentAsync(AppEnvironment environment, bool force = false) => Task.CompletedTask;
        }

        private sealed class Connectivity : IConnectivity
        {
            public Connectivity(ConnectivityLevel level) => Level = level;

            public ConnectivityLevel Level { get; }

            /// <summary>
            /// Emits the fixed level once on subscribing and then completes.
            /// </summary>
            public IObservable<ConnectivityLevel> ConnectChanges() => Observable.Return(Level);
        }

        /// <summary>Answers a login with the given status; without one the login fails with an exception.</summary>
        private sealed class LoginService : ILoginService
        {
            private readonly LoginStatus? _status;

            public LoginService(LoginStatus? status) => _status = status;

            public string Username { get; private set; }

            /// <summary>
            /// Reports None when the row gives no status.
            /// </summary>
            public LoginStatus LoginStatus => _status ?? LoginStatus.None;

            public IObservable<LoginStatus> ConnectLoginStatus() => Observable.Return(LoginStatus);

            /// <summary>
            /// Throws, so a test path that reaches this member fails.
            /// </summary>
            public void ClearCredential() => throw new NotSupportedException();

            public Task PerformLoginAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

            public Task<LoginStatus> SetCredentialAsync(string username, string password)
            {
                // Username is set before the throw, so a login that gets no answer still records
                // the name it was given.
                Username = username;
                return _status is { } status ? Task.FromResult(status) : throw new HttpRequestException("no answer");
            }

            public HttpMessageHandler WrapHttpMessageHandler(HttpMessageHandler wrapee = null) => throw new NotSupportedException();

            public Task<(string username, string password)?> GetCredentialAsync() => throw new NotSupportedException();
        }

        /// <summary>
        /// Any navigation throws NotSupportedException; the tests observe the outcome only through
        /// LoginAlert and OnLoginCompleted.
        /// </summary>
        private sealed class Navigation : INavigationService
        {
            public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) => throw new NotSupportedException();

            public Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) => throw new NotSupportedException();

            public Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) => throw new NotSupportedException();

            public Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters = null) => throw new NotSupportedException();
        }
    }
}
