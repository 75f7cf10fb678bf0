/*
 * Helpers for fire-and-forget and cancellable tasks: swallowing exceptions, treating cancellation
 * as success, logging failures, and racing a task against a token or a timeout.
 * LogErrorsAndSilence chains LogErrors, which awaits through IgnoreCancellationExceptions, into
 * Silence. As a result cancellations are dropped, other exceptions are logged, and no exception is
 * left unobserved.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// Provide set of asynchronous task extension methods.
    /// </summary>
    public static class TaskExtensions
    {
        public static Task ContinueSilenced(this Task task)
        {
            // Waiting inside the continuation observes the antecedent's exception, and the catch
            // discards it. A null task yields a task that has already completed.
            return task?.ContinueWith(t =>
            {
                try
                {
                    t.Wait();
                }
                catch
                {
                    // swallow
                }
            })
            ?? Task.CompletedTask;
        }

        /// <summary>
        /// Ignore task awaiter.
        /// </summary>
        /// <param name="task">Task instance.</param>
        public static void Ignore(this Task task)
        {
        }

        /// <summary>
        /// Only OperationCanceledException and its subclasses, such as TaskCanceledException, are
        /// swallowed; other faults still propagate.
        /// </summary>
        public static async Task IgnoreCancellationExceptions(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
        }

        public static async Task<T> IgnoreCancellationExceptions<T>(this Task<T> task, T defaultValue = default(T))
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // ignore
                return defaultValue;
            }
        }

        /// <summary>
        /// The factory runs only on cancellation, so a costly default is not built when the task
        /// succeeds.
        /// </summary>
        public static async Task<T> IgnoreCancellationExceptions<T>(this Task<T> task, Func<T> defaultValue = null)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // ignore
                return defaultValue == null ? default(T) : defaultValue();
            }
        }

        public static async Task LogErrors(this Task task, ILogger logger, string messageTemplate, params object[] propertyValues)
        {
            if (task == null)
                return;

            try
            {
                await task.IgnoreCancellationExceptions().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, messageTemplate, propertyValues);
            }
        }

        public static void LogErrorsAndSilence(this Task task, ILogger logger, string messageTemplate, params object[] propertyValues)
        {
            task?.LogErrors(logger, messageTemplate, propertyValues).Silence();
        }
        
        /// <summary>
        /// Silence the task awaiter to remove compiler warnings.
        /// </summary>
        /// <param name="task">Task instance.</param>
        public static void Silence(this Task task)
        {
            task.ContinueSilenced().Ignore();
        }

        public static Task WhenCancelled(this CancellationToken cancellationToken, bool throwOnCancellation = false)
        {
            var tcs = new TaskCompletionSource<bool>();
            // If the token is already cancelled, Register runs the callback at once and the task
            // completes immediately. A token that can never be cancelled gives a task that never
            // completes.
            cancellationToken.Register(() => tcs.TrySetResult(true));

            // When throwOnCancellation is set, the continuation throws OperationCanceledException
            // once the token fires.
            return tcs.Task.ContinueWith(t =>
            {
                if (throwOnCancellation)
                    cancellationToken.ThrowIfCancellationRequested();
            }, TaskContinuationOptions.None);
        }

        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken, bool throwOnCancellation = true)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // The winner is awaited again to surface its outcome: the original task's result or
            // exception, or the cancellation task's completion or exception. If the original task
            // loses, it keeps running.
            var result = await Task.WhenAny(task, cancellationToken.WhenCancelled(throwOnCancellation)).ConfigureAwait(false);
            await result.ConfigureAwait(false);
        }

        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken, bool throwOnCancellation = true)
        {
            await ((Task)task).WithCancellation(cancellationToken, throwOnCancellation).ConfigureAwait(false);
            // After a cancellation that does not throw, the task may still be running, so
            // default(T) is returned instead of blocking on Result.
            if (task.IsCompleted)
                return task.Result;

            return default(T);
        }

        public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            // With the default throwOnCancellation, exceeding the timeout fails the returned task
            // with OperationCanceledException, not TimeoutException.
            var cts = new CancellationTokenSource(timeout);
            return task.WithCancellation(cts.Token);
        }

        public static Task WithTimeout(this Task task, TimeSpan timeout)
        {
            var cts = new CancellationTokenSource(timeout);
            return task.WithCancellation(cts.Token);
        }
    }
}
