/*
 * Implements ILoginService with no login at all: the status is always None, credentials are
 * neither stored nor returned, and HTTP handlers pass through unchanged. It can be used wherever
 * an ILoginService is required, through the shared Instance.
 */
using System;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Login;

namespace Renvinia.Quality2Go.Modules.Login
{
    public class NullLoginService : ILoginService
    {
        public static readonly ILoginService Instance = new NullLoginService();

        public LoginStatus LoginStatus => LoginStatus.None;

        public IObservable<LoginStatus> ConnectLoginStatus()
        {
            // Emits None once and never completes, so subscribers get the current status but no
            // completion.
            return Observable.Concat(
                   Observable.Return(LoginStatus.None),
                   Observable.Never<LoginStatus>()
            );
        }

        public void ClearCredential() { }

        public Task PerformLoginAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<LoginStatus> SetCredentialAsync(string username, string password) => Task.FromResult(LoginStatus.None);

        public HttpMessageHandler WrapHttpMessageHandler(HttpMessageHandler wrapee = null) => wrapee ?? new HttpClientHandler();

        public Task<(string username, string password)?> GetCredentialAsync()
        {
            return Task.FromResult<(string username, string password)?>(null);
        }
    }
}
