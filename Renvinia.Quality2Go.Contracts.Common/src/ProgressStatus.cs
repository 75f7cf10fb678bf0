/*
 * Lifecycle states of a progress report; Unknown is the default zero value.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public enum ProgressStatus
    {
        Unknown,
        Starting,
        Running,
        Cancelled,
        Success,
        Failed
    }
}
