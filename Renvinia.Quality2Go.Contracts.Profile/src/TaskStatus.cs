/*
 * Stages of a task, from action required to completed to synced.
 */
namespace Renvinia.Quality2Go.Contracts.Profile
{
	public enum TaskStatus
	{
		ActionRequired,
		CompletedByUser,
		ResultSyncedToCloud
	}
}
