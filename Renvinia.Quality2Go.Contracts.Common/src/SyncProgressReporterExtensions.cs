namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;

    /// <summary>
    /// Extension methods for ISyncProgressReporter.
    /// </summary>
    public static class SyncProgressReporterExtensions
    {
        /// <summary>
        /// Disposing completes the reporter; a null reporter is ignored, unlike the other helpers,
        /// which throw.
        /// </summary>
        public static void Dispose(this ISyncProgressReporter observer) => observer?.OnCompleted();

        /// <summary>
        /// Reports back that its done and a failure occured.
        /// </summary>
        /// <param name="observer">The observer to report failure to</param>
        /// <param name="failureReason">The failure reason</param>
        /// <param name="text">The text to report back</param>
        public static void OnFailure(this ISyncProgressReporter observer, FailureReason failureReason, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            // The failure is sent before completion because nothing may follow OnCompleted; it
            // carries progress 100.
            observer.OnNext(ProgressInfo.Failure(failureReason, text));
            observer.OnCompleted();
        }

        /// <summary>
        /// Reports back a progress to the observer.
        /// </summary>
        /// <param name="observer">The observer to report progress to</param>
        /// <param name="status">The type of progress to report</param>
        /// <param name="progress">The progress to report</param>
        /// <param name="text">The text to report back</param>
        public static void OnProgress(this ISyncProgressReporter observer, ProgressStatus status, double progress, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            // The tuple converts to ProgressInfo through its implicit operators, which turn the
            // number into a Percent.
            observer.OnNext((ProgressInfo)(status, progress, text));
        }

        /// <summary>
        /// Reports back a progress to the observer.
        /// </summary>
        /// <param name="observer">The observer to report progress to</param>
        /// <param name="status">The type of progress to report</param>
        /// <param name="progress">The progress to report</param>
        /// <param name="text">The text to report back</param>
        public static void OnProgress(this ISyncProgressReporter observer, ProgressStatus status, int progress, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            observer.OnNext((ProgressInfo)(status, progress, text));
        }

        /// <summary>
        /// Reports back a progress to the observer.
        /// </summary>
        /// <param name="observer">The observer to report progress to</param>
        /// <param name="progress">The progress to report</param>
        /// <param name="text">The text to report back</param>
        public static void OnProgress(this ISyncProgressReporter observer, double progress, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            // Without a status the report counts as Running.
            observer.OnNext((ProgressInfo)(progress, text));
        }

        /// <summary>
        /// Reports back a progress to the observer.
        /// </summary>
        /// <param name="observer">The observer to report progress to</param>
        /// <param name="progress">The progress to report</param>
        /// <param name="text">The text to report back</param>
        public static void OnProgress(this ISyncProgressReporter observer, int progress, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            observer.OnNext((ProgressInfo)(progress, text));
        }

        /// <summary>
        /// Reports back that its done and that it was successful.
        /// </summary>
        /// <param name="observer">The observer to report success to</param>
        /// <param name="text">The text to report back</param>
        public static void OnSuccess(this ISyncProgressReporter observer, string text)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));

            // Success is sent at progress 100 and then completes the reporter, so no further
            // reports may follow.
            observer.OnNext(ProgressInfo.Success(text));
            observer.OnCompleted();
        }
    }
}
