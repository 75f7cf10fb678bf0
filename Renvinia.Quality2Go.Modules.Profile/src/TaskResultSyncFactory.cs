/*
 * Chooses, for a task type, the first injected synchronizer whose HandlesTask accepts it; the
 * sequence is copied once with ToList, so later changes to it are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Picks the registered synchronizer that handles a task type.</summary>
    internal class TaskResultSyncFactory : ITaskResultSyncFactory
    {
        private readonly IReadOnlyList<ITaskResultSynchronizer> _synchronizers;

        public TaskResultSyncFactory(IEnumerable<ITaskResultSynchronizer> synchronizers)
        {
            _synchronizers = synchronizers?.ToList() ?? throw new ArgumentNullException(nameof(synchronizers));
        }

        /// <summary>
        /// When two synchronizers accept the same type, the one listed earlier wins; when none
        /// does, this throws instead of returning null.
        /// </summary>
        public ITaskResultSynchronizer GetSyncer(TaskType taskType) =>
            _synchronizers.FirstOrDefault(s => s.HandlesTask(taskType))
            ?? throw new NotSupportedException($"No result synchronizer for task type {taskType}.");
    }
}
