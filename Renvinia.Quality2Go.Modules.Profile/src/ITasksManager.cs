/*
 * Read-only task queries as observables: one task by document id, open-task and approval-task
 * flags, and a change-set stream keyed by string with a first-load signal.
 */
using System;
using System.Reactive;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Read side of the user's tasks.</summary>
    public interface ITasksManager
    {
        IObservable<ITask> ConnectTask(string documentId);

        IObservable<bool> ConnectHasOpenTasks();

        IObservable<bool> ConnectHasApprovalTasks();

        IObservable<IChangeSet<ITask, string>> ConnectTasks(out IObservable<Unit> firstLoad, bool includeCompleted = false);
    }
}
