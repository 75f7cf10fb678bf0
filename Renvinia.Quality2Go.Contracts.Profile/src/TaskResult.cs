/*
 * Task outcomes with fixed numbers, where zero, the default, means not set.
 */
namespace Renvinia.Quality2Go.Contracts.Profile
{
	public enum TaskResult
	{
		NotSet = 0,
		Approved = 1,
		Rejected = 2,
		Signed = 3,
	}
}
