/*
 * Replaces Default with the caller's default operator; any explicit operator is returned
 * unchanged.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    public static class FacetQueryTermOperatorExtensions
    {
        public static FacetQueryTermOperator ResolveDefault(this FacetQueryTermOperator @operator, FacetQueryTermOperator defaultOperator) =>
            @operator == FacetQueryTermOperator.Default ? defaultOperator : @operator;
    }
}
