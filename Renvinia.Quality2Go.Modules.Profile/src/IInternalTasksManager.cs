using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Write side of the tasks, used by the syncers and the tasks themselves.</summary>
    internal interface IInternalTasksManager : ITasksManager
    {
        IReadOnlyCollection<ITask> Tasks { get; }

        void UpdateTask(ITask task);

        Task UpdateTasks(Func<IReadOnlyCollection<ITask>, IEnumerable<ITask>> tasksUpdater);
    }
}
