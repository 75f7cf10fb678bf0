/*
 * Contract that lets each handler report completion and lets callers await completion of all
 * handlers.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IEnvironmentSwitching
    {
        void ReportHandlerCompleted();

        Task WhenAllHandlersCompleted();
    }

}
