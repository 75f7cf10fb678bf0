/*
 * Tells whether a task asks the user to approve or sign a document.
 */
namespace Renvinia.Quality2Go.Contracts.Profile
{
	public enum TaskType
	{
		ApproveDocument,
		SignForDocument
	}
}
