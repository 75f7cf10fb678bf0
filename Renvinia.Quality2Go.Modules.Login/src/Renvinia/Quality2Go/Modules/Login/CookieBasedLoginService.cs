/*
 * Keeps a cookie-based login session for HTTP calls. Credentials live in secure storage, and
 * DoPerformLoginAsync posts them as a form to the login endpoint. On success it copies the
 * returned cookies into the shared _cookies jar, and it publishes the outcome through the
 * _loginStatus subject. Handlers from WrapHttpMessageHandler attach that jar's Cookie header to
 * each request, log in lazily before the first request and again once after a 401, and store every
 * Set-Cookie they see. Environment switches and ClearCredential wipe credentials and cookies and
 * reset the status to None.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Login
{
    public class CookieBasedLoginService : ILoginService, IDisposable
    {
        /// <summary>
        /// Stays false until a login attempt runs to its end; GetCookiesHeaderAsync logs in first
        /// while it is false.
        /// </summary>
        private bool _hasAttemptedLogin;
        /// <summary>
        /// Shared session jar: ClearCredential replaces it, successful logins add to it, and the
        /// request handler reads Cookie headers from it and stores Set-Cookie values in it.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();

        const string PreferencesPrefix = "Login";
        const string SecureStorageKeyPassword = PreferencesPrefix + "_password";
        const string SecureStorageKeyUsername = PreferencesPrefix + "_username";

        readonly Serilog.ILogger _logger;
        readonly IInvoker _performLoginInvoker;
        readonly ISecureStorage _secureStorage;
        readonly ISyncCoordinator _syncCoordinator;
        readonly IUrlProvider _urlProvider;
        readonly IPreferences _preferences;


        public CookieBasedLoginService(
            ILogger logger,
            IUrlProvider urlProvider,
            ISecureStorage secureStorage,
            IEnvironmentManager environmentManager,
            ISyncCoordinator syncCoordinator,
            IPreferences preferences)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
            // Only null-checked and used in this constructor to subscribe to environment switches;
            // no field keeps it.
            _ = environmentManager ?? throw new ArgumentNullException(nameof(environmentManager));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

            // Runs on each environment switch; the finally reports completion to the switch even
            // if clearing throws.
            void HandleSwitchEnvironment(IEnvironmentSwitching environmentSwitching)
            {
                try
                {
                    _logger.Information("Clearing credentials due to environment switch...");
                    ClearCredential();
                    _logger.Information("Cleared credentials due to environment switch.");
                }
                finally
                {
                    environmentSwitching.ReportHandlerCompleted();
                }
            }

            // Every login run, whatever triggers it, goes through this invoker wrapping
            // DoPerformLoginAsync.
            _performLoginInvoker = ThreadingHelper.ShareInvocations(DoPerformLoginAsync);
            environmentManager.ConnectSwitchingEnvironment().Subscribe(HandleSwitchEnvironment).DisposeWith(_disposables);

            // Each change in sync prevention starts a new login, so the status moves into or out
            // of the Verified value forced while sync is prevented.
            _syncCoordinator.ConnectPreventionChanged().DoAsync(_ => _performLoginInvoker.InvokeAsync()).Subscribe().DisposeWith(_disposables);

            // The BehaviorSubject replays its current value, so this runs at once with None and
            // then on every status change. It copies the status and the stored username into the
            // static LoginEnricher properties used for logging.
            _loginStatus.Subscribe(async s =>
            {
                LoginEnricher.LoginStatus = s;
                var creds = await GetCredentialAsync();
                LoginEnricher.UserName = creds?.username;
            }).DisposeWith(_disposables);
        }

        /// <summary>
        /// The cast holds because _loginStatus is only ever assigned the BehaviorSubject below,
        /// whose Value is the last status pushed.
        /// </summary>
        public LoginStatus LoginStatus => ((BehaviorSubject<LoginStatus>)_loginStatus).Value;

        /// <summary>
        /// Starts at None. Field initializers run before the constructor body, so this and
        /// _disposables already exist when the constructor subscribes.
        /// </summary>
        readonly ISubject<LoginStatus> _loginStatus = new BehaviorSubject<LoginStatus>(LoginStatus.None);

        public void ClearCredential()
        {
            _secureStorage.Remove(SecureStorageKeyUsername);
            _secureStorage.Remove(SecureStorageKeyPassword);

            _cookies = new CookieContainer();

            // The status change and the logout sync happen only if the status was not already
            // None, so a second call in a row only clears storage and cookies.
            if (LoginStatus != LoginStatus.None)
            {
                UpdateLoginStatus(LoginStatus.None);

                _syncCoordinator.RequestSync(SyncReason.Logout);
            }
        }

        public IObservable<LoginStatus> ConnectLoginStatus() => _loginStatus.AsObservable();

        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public void Dispose() => _disposables?.Dispose();

        public async Task<LoginStatus> SetCredentialAsync(string username, string password)
        {
            // The credentials are written inside the pause scope the invoker returns, and the
            // login starts only after that scope is disposed.
            using (await _performLoginInvoker.PauseInvocationsAsync().ConfigureAwait(false))
            {
                await StoreUsernameAndPassword(username, password).ConfigureAwait(false);
            }

            await PerformLoginAsync().ConfigureAwait(false);

            // Waits for the first status that is not Processing. Because the subject replays its
            // current value, this returns at once if the login already finished, for example with
            // None when either value was blank.
            await ConnectLoginStatus().Where(ls => ls != LoginStatus.Processing).FirstAsync().ToTask().ConfigureAwait(false);

            // A Login sync is requested whatever the result, and the status returned is the one
            // current after that request.
            _syncCoordinator.RequestSync(SyncReason.Login);

            return LoginStatus;
        }

        public Task PerformLoginAsync(CancellationToken cancellationToken = default) => _performLoginInvoker.InvokeAsync(cancellationToken);

        /// <summary>
        /// Automatic cookie handling is turned off on the given or new HttpClientHandler, so its
        /// own container is not used and the Cookie header written by LoginHttpMessageHandler is
        /// the one sent.
        /// </summary>
        public HttpMessageHandler WrapHttpMessageHandler(HttpMessageHandler wrapee = null)
        {
            var innerHandler = wrapee ?? new HttpClientHandler();

            if (innerHandler is HttpClientHandler hch)
            {
                hch.UseCookies = false;
                hch.CookieContainer = new CookieContainer();
            }

            return new LoginHttpMessageHandler(innerHandler, this);
        }

        /// <summary>
        /// With no stored credential the status becomes None, and while sync is prevented it
        /// becomes Verified without a request. Otherwise it is Processing during a form POST to the
        /// login endpoint. Example: username "a b" and password "x&amp;y" give the body
        /// username=a+b&amp;password=x%26y.
        /// </summary>
        private async Task DoPerformLoginAsync(CancellationToken cancellationToken)
        {
            var credential = await GetCredentialAsync().ConfigureAwait(false);

            if (credential == null)
            {
                UpdateLoginStatus(LoginStatus.None);
                return;
            }

            if (_syncCoordinator.IsPrevented)
            {
                UpdateLoginStatus(LoginStatus.Verified);
                return;
            }

            var (username, password) = credential.Value;

            UpdateLoginStatus(LoginStatus.Processing);

            var data = "username=" + HttpUtility.UrlEncode(username);
            data += "&password=" + HttpUtility.UrlEncode(password);

            var url = await _urlProvider.GetAsync(BaseEndpoint.Login).ConfigureAwait(false);

            // A fresh container per attempt collects only this response's cookies. They are copied
            // into _cookies only when the auth cookie, named by the AppSetupCookieName preference,
            // is valid.
            var cookies = new CookieContainer();
            var cookieName = _preferences.GetString("AppSetupCookieName", "DomAuthSessId");
            try
            {
                using var handler = new HttpClientHandler
                {
                    CookieContainer = cookies,
                    UseCookies = true
                };

                using var httpClient = new HttpClient(handler);
                var content = new StringContent(data);
                using var response = await httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                var loginCookies = cookies.GetCookies(url);
                var authCookie = loginCookies?[cookieName];

                // Verified needs the auth cookie present, unexpired and non-blank. A success
                // status without it gives Unverified, and any other status gives Invalid.
                if (authCookie?.Expired == false && !string.IsNullOrWhiteSpace(authCookie.Value))
                {
                    foreach (Cookie cookie in loginCookies)
                    {
                        _cookies.Add(cookie);
                    }

                    UpdateLoginStatus(LoginStatus.Verified);
                }
                else if (response.IsSuccessStatusCode)
                {
                    UpdateLoginStatus(LoginStatus.Unverified);
                }
                else
                {
                    UpdateLoginStatus(LoginStatus.Invalid);
                }
            }
            catch (HttpRequestException hre)
            {
                // A transport failure counts as Unverified rather than Invalid. Other exceptions,
                // such as cancellation, leave this method with the status still Processing and
                // _hasAttemptedLogin unchanged.
                _logger.Debug(hre, "Connectivity issue performing login.");
                UpdateLoginStatus(LoginStatus.Unverified);
            }

            // If sync became prevented during the request, the result is overridden with Verified.
            if (_syncCoordinator.IsPrevented)
            {
                UpdateLoginStatus(LoginStatus.Verified);
            }

            // Reached only when no exception escaped above.
            _hasAttemptedLogin = true;
        }

        /// <summary>
        /// Logs in first on a forced re-authentication or before any attempt has finished, then
        /// builds the Cookie header from _cookies for the URI. The header can be empty when no
        /// cookie matches.
        /// </summary>
        private async Task<string> GetCookiesHeaderAsync(Uri requestUri, bool shouldReauthenticate, CancellationToken cancellationToken)
        {
            if (shouldReauthenticate || !_hasAttemptedLogin)
            {
                await PerformLoginAsync(cancellationToken).ConfigureAwait(false);
            }

            return _cookies.GetCookieHeader(requestUri);
        }

        public async Task<(string username, string password)?> GetCredentialAsync()
        {
            // Both reads start before either is awaited, so they run together.
            var userTask = _secureStorage.GetAsync(SecureStorageKeyUsername);
            var passwordTask = _secureStorage.GetAsync(SecureStorageKeyPassword);

            var username = await userTask.ConfigureAwait(false);
            var password = await passwordTask.ConfigureAwait(false);

            // A missing or blank value under either key means there is no credential, even if the
            // other key is set.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            return (username, password);
        }

        Task StoreUsernameAndPassword(string username, string password) => Task.WhenAll(_secureStorage.SetAsync(SecureStorageKeyUsername, username), _secureStorage.SetAsync(SecureStorageKeyPassword, password));

        private void UpdateLoginStatus(LoginStatus loginStatus)
        {
            _logger.Information("UpdateLoginStatus({loginStatus})", loginStatus);
            
            // Subject observers run during OnNext, so the constructor's enricher subscription and
            // ConnectLoginStatus subscribers see the new value before this returns.
            _loginStatus.OnNext(loginStatus);
        }

        private class LoginHttpMessageHandler : DelegatingHandler
        {
            private readonly CookieBasedLoginService _loginService;

            public LoginHttpMessageHandler(HttpMessageHandler innerHandler, CookieBasedLoginService loginService) : base(innerHandler)
            {
                if (innerHandler == null)
                {
                    throw new ArgumentNullException(nameof(innerHandler));
                }

                _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            }

            /// <summary>
            /// At most one retry. A 401 leads to a second send after a forced login, and that
            /// second response is returned whatever its status.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var response = await SendWithAuthCookieAsync(request, false, cancellationToken).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response = await SendWithAuthCookieAsync(request, true, cancellationToken).ConfigureAwait(false);
                }

                return response;
            }

            private async Task<HttpResponseMessage> SendWithAuthCookieAsync(HttpRequestMessage request, bool shouldReauthenticate, CancellationToken cancellationToken)
            {
                var cookiesHeader = await _loginService.GetCookiesHeaderAsync(request.RequestUri, shouldReauthenticate, cancellationToken).ConfigureAwait(false);
                if (shouldReauthenticate)
                {
                    // The first attempt already added a Cookie header to this same request, so it
                    // is removed before the new one is added.
                    request.Headers.Remove("Cookie");
                }

                if (cookiesHeader?.Length > 0)
                {
                    request.Headers.Add("Cookie", cookiesHeader);
                }

                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                // Every Set-Cookie from any response, including a 401, is stored in the shared jar
                // under the request URI, so later requests send it.
                if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
                {
                    foreach (var cookie in cookies)
                    {
                        _loginService._cookies.SetCookies(request.RequestUri, cookie);
                    }
                }

                return response;
            }
        }
    }
}
