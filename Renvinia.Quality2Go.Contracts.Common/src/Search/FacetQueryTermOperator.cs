/*
 * Comparison operators for a facet query term; Default is the zero value.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    public enum FacetQueryTermOperator
    {
        Default,
        Like,
        Equal,
        NotEqual,
        NotLike
    }
}
