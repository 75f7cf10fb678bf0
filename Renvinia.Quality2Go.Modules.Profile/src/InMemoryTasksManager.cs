/*
 * Keeps tasks in an in-memory DynamicData cache keyed by each task's CacheKey, and serves them as
 * snapshots and as observable streams. Each Connect* method first emits a value computed from the
 * current items. It then recomputes that value over the whole cache on every matching change set
 * and drops repeated results. UpdateTask and UpdateTasks are the write paths; UpdateTasks diffs a
 * caller-built list against the current items on a pool thread and applies the difference in one
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Profile;
using Serilog;
using TaskStatus = Renvinia.Quality2Go.Contracts.Profile.TaskStatus;
using TaskType = Renvinia.Quality2Go.Contracts.Profile.TaskType;

namespace Renvinia.Quality2Go.Modules.Profile
{
	internal class InMemoryTasksManager : IInternalTasksManager
	{
		private readonly ILogger _logger;
		/// <summary>
		/// Adding a task whose CacheKey already exists replaces the stored task instead of
		/// duplicating it.
		/// </summary>
		private readonly SourceCache<ITask, string> _tasks = new SourceCache<ITask, string>(t => t.CacheKey());

		/// <inheritdoc />
		public IReadOnlyCollection<ITask> Tasks => _tasks.Items.ToImmutableList();

		public InMemoryTasksManager(ILogger logger)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		/// <inheritdoc />
		public IObservable<bool> ConnectHasTask(string documentId)
		{
			// The Return argument is evaluated when this method is called, not on subscribe. Later
			// values follow change sets for this document's tasks, and empty change sets are
			// suppressed.
			return Observable
				.Return(_tasks.Items.Any(t => t.DocumentId == documentId))
				.Concat(
					_tasks
						.Connect(f => f.DocumentId == documentId, true)
						.Select(_ => _tasks.Items.Any(t => t.DocumentId == documentId))
				)
				.DistinctUntilChanged();
		}

		/// <inheritdoc />
		public IObservable<ITask?> ConnectTask(string documentId)
		{
			return Observable
				.Return(_tasks.Items.FirstOrDefault(t => t.DocumentId == documentId))
				.Concat(
					_tasks
						.Connect(f => f.DocumentId == documentId, true)
						.Select(_ => _tasks.Items.FirstOrDefault(t => t.DocumentId == documentId))
				)
				.DistinctUntilChanged();
		}

		/// <inheritdoc />
		public IObservable<bool> ConnectHasOpenTasks()
		{
			return Observable
				.Return(_tasks.Items.Any(t => t.Status == TaskStatus.ActionRequired))
				.Concat(
					_tasks
						.Connect(f => f.Status == TaskStatus.ActionRequired, true)
						.Select(_ => _tasks.Items.Any(t => t.Status == TaskStatus.ActionRequired))
				)
				.DistinctUntilChanged();
		}

		/// <inheritdoc />
		public IObservable<bool> ConnectHasApprovalTasks()
		{
			// Changes are watched for every action-required task, not only approval ones, so the
			// flag is recomputed more often than it changes; DistinctUntilChanged hides the equal
			// results.
			return Observable
				.Return(_tasks.Items.Any(t => t.Type == TaskType.ApproveDocument && t.Status == TaskStatus.ActionRequired))
				.Concat(
					_tasks.Connect(f => f.Status == TaskStatus.ActionRequired, true)
						.Select(_ => _tasks.Items.Any(t => t.Type == TaskType.ApproveDocument && t.Status == TaskStatus.ActionRequired))
				)
				.DistinctUntilChanged();
		}

		/// <inheritdoc />
		public IObservable<IChangeSet<ITask, string>> ConnectTasks(out IObservable<Unit> firstLoad,
			bool includeCompleted = false)
		{
			var s = new Subject<Unit>();
			firstLoad = s;

			// firstLoad completes at once if matching items already exist. Otherwise it completes
			// on the first non-empty filtered change set, or when the stream itself ends.
			if (_tasks.Items.Any(t => includeCompleted || t.Status == TaskStatus.ActionRequired))
			{
				s.OnCompleted();
			}

			return _tasks.Connect()
				.Filter(t => includeCompleted || t.Status == TaskStatus.ActionRequired)
				.Do(
					async v =>
					{
						if (v.Any())
						{
							s.OnCompleted();
						}
					},
					e => s.OnError(e),
					() => s.OnCompleted()
				);
		}

		/// <inheritdoc />
		public void UpdateTask(ITask task)
		{
			_tasks.AddOrUpdate(task);
		}

		/// <inheritdoc />
		public Task UpdateTasks(Func<IReadOnlyCollection<ITask>, IEnumerable<ITask>> tasksUpdater)
		{
			if (tasksUpdater is null) throw new ArgumentNullException(nameof(tasksUpdater));

			return Task.Run(() =>
			{
				var current = _tasks.Items.ToImmutableList();
				var updated = tasksUpdater(current).Distinct().ToList();

				var toAdd = updated.Except(current).ToList();
				// Every newly added task must be a TaskModel; any other ITask makes the cast
				// throw, and the returned task faults before the cache is edited.
				foreach (var task in toAdd.Cast<TaskModel>())
				{
					task.AttachTasksManager(this);
				}

				var toRemove = current.Except(updated).Select(t => t.CacheKey()).ToList();
				// Removals run before additions inside one Edit, so a task that compares unequal
				// to its old version but shares its key ends up replaced, not removed.
				_tasks.Edit(u =>
				{
					if (toRemove.Any())
					{
						u.RemoveKeys(toRemove);
					}

					if (toAdd.Any())
					{
						u.AddOrUpdate(toAdd);
					}
				});

				_logger.Information("Added {Added} and removed {Removed} tasks.", toAdd.Count, toRemove.Count);
			});
		}
	}
}
