/*
 * Lists failure reasons; None is zero, so it is the default value.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public enum FailureReason
    {
        None,
        Unknown,
        Login
    }

}
