/*
 * Only Starting and Running count as in progress, and HasCompleted is their plain negation.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public static class ProgressStatusExtensions
    {
        public static bool HasCompleted(this ProgressStatus status) => !IsInProgress(status);

        public static bool IsInProgress(this ProgressStatus status) => status switch
        {
            ProgressStatus.Starting => true,
            ProgressStatus.Running => true,
            _ => false
        };
    }
}
