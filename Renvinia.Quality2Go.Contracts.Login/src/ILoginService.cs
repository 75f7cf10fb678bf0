using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Login
{
    public interface ILoginService
    {
        LoginStatus LoginStatus { get; }

        /// <summary>Emits the current status first, then every change.</summary>
        IObservable<LoginStatus> ConnectLoginStatus();

        void ClearCredential();

        Task PerformLoginAsync(CancellationToken cancellationToken = default);

        /// <summary>Stores the credential, logs in and returns the outcome.</summary>
        Task<LoginStatus> SetCredentialAsync(string username, string password);

        /// <summary>Wraps a handler so requests carry the session cookie (a new HttpClientHandler when null).</summary>
        HttpMessageHandler WrapHttpMessageHandler(HttpMessageHandler wrapee = null);

        Task<(string username, string password)?> GetCredentialAsync();
    }
}
