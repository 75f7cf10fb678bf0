using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Sends a completed task's result to the server, for the task types it handles.</summary>
    public interface ITaskResultSynchronizer
    {
        bool HandlesTask(TaskType taskType);

        Task SyncTaskResult(ITask model);
    }
}
