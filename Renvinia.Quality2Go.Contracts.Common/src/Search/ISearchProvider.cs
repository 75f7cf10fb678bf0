using System;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using DynamicData;
using JetBrains.Annotations;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    /// <summary>
    /// Turns a stream of query requests into a keyed stream of result node changes, reporting busy
    /// state through the callback.
    /// </summary>
    public delegate IObservable<IChangeSet<INode, string>> QueryConnector(IObservable<QueryRequest> query,
        Action<bool> isSearching);

    [UsedImplicitly]
    public interface ISearchProvider
    {
        /// <summary>
        /// Observes the facets - if the provider supports faceted search, it will report changes to the facet values
        /// </summary>
        [UsedImplicitly] IObservable<IChangeSet<Facet, string>> ConnectFacets();

        /// <summary>
        /// Connect a search provider to both the query and facets through the queryConnector
        /// as well as a set of supported facets to provide information for query function
        /// </summary>
        /// <param name="queryConnector">A closeable delegate that accepts a observable for the query with both a incremental index and the search value - along with a callback to report if the provider is currently searching whatever its searching for. Returns a observable changeset of Nodes that reports the results of the search.</param>
        /// <param name="supportedFacetsObservable">Like SPARQL providers. Options: null == we don't need the Facets for the queryConnector
        ///sorted set indicates the order of facet support</param>
        IDisposable ConnectProvider(QueryConnector queryConnector,
            [CanBeNull] IObservable<IChangeSet<Facet>> supportedFacetsObservable = null);

        /// <summary>
        /// Runs paged searches; each tuple is a query plus how many results to skip and to take.
        /// </summary>
        IObservable<IPagedChangeSet<INode, string>> ConnectSearcher(
            IObservable<(Query query, int skip, int take)> query,
            out IObservable<bool> isSearching,
            out IObservable<int> totalResultCount, [CanBeNull] Func<INode, INode> transformer = null);
    }
}
