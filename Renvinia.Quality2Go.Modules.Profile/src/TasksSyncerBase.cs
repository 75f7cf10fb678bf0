using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Base class for classes that keep the tasks somewhere else; told of every change to the list.</summary>
    internal abstract class TasksSyncerBase : IDisposable
    {
        protected TasksSyncerBase(IInternalTasksManager tasksManager)
        {
            TasksManager = tasksManager ?? throw new ArgumentNullException(nameof(tasksManager));
        }

        protected IInternalTasksManager TasksManager { get; }

        protected CompositeDisposable Disposables { get; } = new();

        public virtual void Dispose() => Disposables.Dispose();

        /// <summary>Subscribes to the full task list, completed tasks included; each change is handled in turn.</summary>
        public virtual Task StartAsync()
        {
            TasksManager
                .ConnectTasks(out _, true)
                .ToCollection()
                .DoAsync(OnTasksUpdated)
                .Subscribe()
                .DisposeWith(Disposables);

            return Task.CompletedTask;
        }

        protected virtual Task OnTasksUpdated(IReadOnlyCollection<ITask> tasks) => Task.CompletedTask;

        protected Task UpdateTasks(Func<IReadOnlyCollection<ITask>, IEnumerable<ITask>> tasksUpdater) =>
            TasksManager.UpdateTasks(tasksUpdater);
    }
}
