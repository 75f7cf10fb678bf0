/*
 * Immutable progress report made of status, percent, text and failure reason. Factories exist for
 * success and failure, and implicit tuple conversions default the status to Running.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class ProgressInfo : IProgressInfo
    {
        /// <inheritdoc />
        public ProgressInfo(ProgressStatus status, Percent progress, string text, FailureReason failureReason = FailureReason.None)
        {
            this.Progress = progress;
            this.Status = status;
            this.FailureReason = failureReason;
            this.Text = text;
        }

        /// <inheritdoc />
        public FailureReason FailureReason { get; }

        /// <inheritdoc />
        public Percent Progress { get; }

        /// <inheritdoc />
        public ProgressStatus Status { get; }

        /// <inheritdoc />
        public string Text { get; }

        /// <inheritdoc />
        public override string ToString() => this.Status switch
        {
            ProgressStatus.Running when this.FailureReason == FailureReason.None => new { this.Status, this.Progress, this.Text }.ToString(),
            _ when this.FailureReason == FailureReason.None => new { this.Status, this.Text }.ToString(),
            _ => new { this.FailureReason, this.Text }.ToString(),
        };

        /// <summary>
        /// Reports Success at 0 percent. It is filtered only as this exact object, because a new
        /// report with equal values is not dropped.
        /// </summary>
        public static readonly ProgressInfo Ignore = new ProgressInfo(ProgressStatus.Success, 0, "Ignored");

        /// <summary>
        /// A failure counts as 100 percent, so in a combined average it weighs the same as a
        /// finished step.
        /// </summary>
        public static ProgressInfo Failure(FailureReason failureReason, string text) => new ProgressInfo(ProgressStatus.Failed, 100, text, failureReason);

        /// <summary>
        /// For example, (50, "Loading") becomes a Running report at 50 percent with
        /// FailureReason.None.
        /// </summary>
        public static implicit operator ProgressInfo((int progress, string text) tuple) => new ProgressInfo(ProgressStatus.Running, tuple.progress, tuple.text);

        public static implicit operator ProgressInfo((double progress, string text) tuple) => new ProgressInfo(ProgressStatus.Running, tuple.progress, tuple.text);

        public static implicit operator ProgressInfo((ProgressStatus status, int progress, string text) tuple) => new ProgressInfo(tuple.status, tuple.progress, tuple.text);

        public static implicit operator ProgressInfo((ProgressStatus status, double progress, string text) tuple) => new ProgressInfo(tuple.status, tuple.progress, tuple.text);

        /// <summary>
        /// Success always reports 100 percent, with empty text by default.
        /// </summary>
        public static ProgressInfo Success(string text = "") => new ProgressInfo(ProgressStatus.Success, 100, text);
    }
}
