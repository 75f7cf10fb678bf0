/*
 * Tells whether a query request asks for the first page or the next page.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    public enum QueryRequestReason
    {
        InitialPage,
        NextPage
    }
}
