/*
 * Chooses the result synchronizer that handles a given task type.
 */
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal interface ITaskResultSyncFactory
    {
        ITaskResultSynchronizer GetSyncer(TaskType taskType);
    }
}
