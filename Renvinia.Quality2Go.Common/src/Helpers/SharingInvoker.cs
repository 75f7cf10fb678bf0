using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// Runs func at most once at a time; callers that arrive while a call is in flight share its
    /// task.
    /// </summary>
    public class SharingInvoker<T> : IInvoker<T>
    {
        private readonly Func<CancellationToken, Task<T>> _func;
        private readonly object _mutex = new object();
        private Task<T> _sharedPerformLoginTask;
        private Task _pauseTask = Task.CompletedTask;

        public SharingInvoker(Func<CancellationToken, Task<T>> func)
        {
            _func = func ?? throw new ArgumentNullException(nameof(func));
        }

        public async Task<T> InvokeAsync(CancellationToken cancellationToken = default)
        {
            // Wait for pause task to complete
            await _pauseTask.WithCancellation(cancellationToken, true).ConfigureAwait(false);

            // Perform shared action
            return await CreateTask().ConfigureAwait(false);

            // Encapsulate creation of shared task
            Task<T> CreateTask()
            {
                lock (_mutex)
                {
                    // Joiners get the shared task wrapped in their own token; cancelling it does
                    // not cancel the running call.
                    if (_sharedPerformLoginTask != null)
                    {
                        return _sharedPerformLoginTask.WithCancellation(cancellationToken, true);
                    }
                    // Only the first caller's token reaches func, so that caller's cancellation
                    // affects everyone sharing the task.
                    var task = _sharedPerformLoginTask = _func(cancellationToken);
                    _sharedPerformLoginTask.ContinueWith(t =>
                    {
                        // Clearing the field once the call ends lets the next caller start a fresh
                        // call.
                        lock (_mutex)
                        {
                            _sharedPerformLoginTask = null;
                            return t.Result;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
                    // A call that completes at once has already cleared the field, so the local is
                    // returned.
                    return task;
                }
            }
        }

        /// <summary>
        /// Blocks new invocations and waits for the one in flight; disposing the result lifts the
        /// pause.
        /// </summary>
        public async Task<IDisposable> PauseInvocationsAsync()
        {
            var tcsPauseUntilCompleted = new TaskCompletionSource<Unit>();
            _pauseTask = tcsPauseUntilCompleted.Task;

            // The call's own callers see how it ended; the pause only waits for it to end, so a
            // failed call cannot leave the pause in place.
            var toWait = _sharedPerformLoginTask;
            if (toWait != null) await toWait.ContinueSilenced().ConfigureAwait(false);

            return Disposable.Create(() => tcsPauseUntilCompleted.TrySetResult(Unit.Default));
        }

        Task IInvoker.InvokeAsync(CancellationToken cancellationToken) => InvokeAsync(cancellationToken);
    }
}
