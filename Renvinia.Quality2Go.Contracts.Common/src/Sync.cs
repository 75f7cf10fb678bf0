/*
 * One sync run handed to a participant. It holds the reason and a task that yields the progress
 * reporter once the participant should start.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Renvinia.Quality2Go.Common.Helpers;

    public class Sync
    {
        readonly Task<ISyncProgressReporter> _whenShouldStart;

        /// <summary>
        /// 0 until MarkComplete first runs, then 1.
        /// </summary>
        int _markedComplete;
        /// <inheritdoc />
        public Sync(SyncReason reason, Task<ISyncProgressReporter> whenShouldStart)
        {
            this.Reason = reason;
            this._whenShouldStart = whenShouldStart ?? throw new ArgumentNullException(nameof(whenShouldStart));
        }

        public void MarkComplete()
        {
            // Only the first call goes on, and later or concurrent calls return, so the reporter
            // is completed at most once.
            if (Interlocked.CompareExchange(ref this._markedComplete, 1, 0) != 0)
                return;

            // Completion waits until the start task has produced the reporter.
            this._whenShouldStart.ContinueWith(t => t.Result.OnCompleted(), TaskContinuationOptions.ExecuteSynchronously)
                .Silence();
        }

        public SyncReason Reason { get; }

        public Task<ISyncProgressReporter> WhenShouldStart() => this._whenShouldStart;
    }
}
