/*
 * Merges several progress reports into one summary. Its status is always Running, and its progress
 * is the average of the children.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;

    // ReSharper disable once ClassNeverInstantiated.Global
    public class CompositeProgressInfo : IProgressInfo
    {
        public CompositeProgressInfo(IEnumerable<ProgressInfo> children)
        {
            // Ignore is removed by reference comparison, so it does not drag the average down.
            this.Children = (children ?? throw new ArgumentNullException(nameof(children))).Where(pi => pi != ProgressInfo.Ignore).ToImmutableList();

            // With no children left, a single Success report at 100 is used, so Average never runs
            // on an empty list.
            if (!this.Children.Any())
                this.Children = new[] { ProgressInfo.Success() };

            (this.Status, this.Progress, this.Text, this.FailureReason) = this.CombineResults();
        }

        public IReadOnlyCollection<IProgressInfo> Children { get; }

        public FailureReason FailureReason { get; }

        public Percent Progress { get; }

        public ProgressStatus Status { get; }

        public string Text { get; }

        (ProgressStatus status, Percent progress, string text, FailureReason failureReason) CombineResults()
        {
            // Average returns a double that the cast truncates: children at 40 and 61 give 50.5,
            // so the result is 50.
            var progress = new Percent((int)this.Children.Average(c => c.Progress.IntValue));
            // The child with the highest failure reason supplies both the text and the reason;
            // among equal reasons, the earliest child wins.
            var (failureReason, text) = this.Children.Select(c => (c.FailureReason, c.Text)).OrderByDescending(v => v.FailureReason).FirstOrDefault();

            return (ProgressStatus.Running, progress, text, failureReason);
        }
    }
}
