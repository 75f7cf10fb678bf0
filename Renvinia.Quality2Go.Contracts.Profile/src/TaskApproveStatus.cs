/*
 * Approval states with fixed numbers, where zero, the default, means not set.
 */
namespace Renvinia.Quality2Go.Contracts.Profile
{
    public enum TaskApproveStatus
	{
		NotSet = 0,
		NotRelevantForTask = 1,
		Approved = 2,
		Declined = 3,
	}
}
