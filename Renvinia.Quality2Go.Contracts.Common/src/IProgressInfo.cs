/*
 * One progress report, as emitted by ISyncCoordinator.ConnectProgressChanged: status, percent
 * done, text and failure reason, each marked UsedImplicitly so code analysis won't flag them as
 * unused.
 */
using JetBrains.Annotations;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IProgressInfo
    {
        [UsedImplicitly] public FailureReason FailureReason { get; }

        [UsedImplicitly] public Percent Progress { get; }

        [UsedImplicitly] public ProgressStatus Status { get; }

        [UsedImplicitly] public string Text { get; }
    }
}
