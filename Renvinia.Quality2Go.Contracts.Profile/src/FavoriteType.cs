/*
 * Tells whether a favorite entry points to a document or a collection.
 */
namespace Renvinia.Quality2Go.Contracts.Profile
{
    public enum FavoriteType
	{
		Document,
		Collection,
	}
}
