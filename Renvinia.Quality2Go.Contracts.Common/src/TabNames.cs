/*
 * Identifies three tabs; Documents is the default zero value.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public enum TabNames
    {
        Documents,
        Favorites,
        Quickguides
    }
}
