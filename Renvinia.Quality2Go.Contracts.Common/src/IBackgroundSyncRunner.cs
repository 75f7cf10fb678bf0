/*
 * Contract for a runner that exposes one awaitable asynchronous execution.
 */
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IBackgroundSyncRunner
    {
        Task ExecuteAsync();
    }
}
