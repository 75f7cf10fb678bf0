/*
 * Scoped preferences that can also return preferences for a shared name.
 */
namespace Renvinia.Quality2Go.Common.Helpers
{
	public interface IPreferences : IScopedPreferences
	{
		IScopedPreferences WithSharedName(string sharedName);
	}
}
