/*
 * Wires query functions into an ISearchProvider and offers shortcuts for starting searches. The
 * main ConnectProvider turns the provider's stream of QueryRequests into a change set keyed by
 * node Id. Each request, or a refresh signal that arrives after it, runs the executor; initial
 * pages also publish a total count, results are merged into a cache, and a searching flag is
 * raised and lowered around each run. The other ConnectProvider overloads only adapt their
 * arguments, and the ConnectSearcher overloads widen a single query or query stream to the paged
 * form.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public static class SearchProviderExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        /// searchProvider and queryExecutor are null-checked. getTotalResultCount is called for
        /// every initial-page request, and the facet source, refresh source and cache updater are
        /// optional. The result is the disposable returned by the provider's own ConnectProvider.
        /// </summary>
        public static IDisposable ConnectProvider<TNode>(this ISearchProvider searchProvider, Func<QueryRequest, Task<IEnumerable<TNode>>> queryExecutor, Func<Query, Task<int>> getTotalResultCount, Func<Task<IReadOnlyCollection<Facet>>> supportedFacetsProvider = null, Func<QueryRequest, IObservable<Unit>> forceRefresh = null, Action<QueryRequest, ISourceCache<TNode, string>, IEnumerable<TNode>> cacheUpdater = null) where TNode : INode
        {
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            if (queryExecutor == null)
            {
                throw new ArgumentNullException(nameof(queryExecutor));
            }

            // With no refresh source, a silent stream stands in; the leading signal below still
            // lets CombineLatest emit.
            if (forceRefresh == null)
            {
                forceRefresh = _ => Observable.Never<Unit>();
            }

            // Default merge: an initial page replaces the cache contents by diff, so items missing
            // from the new results are removed; later pages only add or update, so earlier pages
            // stay in place.
            void DefaultCacheUpdater(QueryRequest queryRequest, ISourceCache<TNode, string> cache, IEnumerable<TNode> results)
            {
                if (queryRequest.Reason == QueryRequestReason.InitialPage)
                {
                    // Items are matched by key and compared with Equals, so an item that Equals
                    // reports as unchanged produces no update.
                    cache.EditDiff(results, (d1, d2) => d1.Equals(d2));
                }
                else
                {
                    cache.AddOrUpdate(results);
                }
            }

            if (cacheUpdater == null)
            {
                cacheUpdater = DefaultCacheUpdater;
            }

            IObservable<Unit> ThrottledForceRefresh(QueryRequest queryRequest)
            {
                // Bursts of refresh signals collapse to the last one after 100 ms of quiet, on the
                // task pool scheduler. For example, signals at 0, 30 and 60 ms produce one
                // emission near 160 ms.
                return forceRefresh(queryRequest).Throttle(TimeSpan.FromMilliseconds(100), RxApp.TaskpoolScheduler);
            }

            // The provider receives a factory that takes its request stream and a setter for its
            // searching flag. The second argument is a facet change set keyed by Facet.Name, or
            // null when no facet source is given; it reloads at start and after each throttled
            // refresh, which calls the refresh factory with a null request.
            return searchProvider.ConnectProvider((queryObservable, isSearching) =>
            {
                // Timestamps decide which input changed last. The refresh side starts with an
                // immediate signal so that CombineLatest can emit, and it is rebuilt for each
                // request through SelectAndSwitch. A refresh newer than the request re-runs the
                // request as an initial page covering every loaded row; otherwise the request
                // passes through unchanged, and equal timestamps count as the request winning. For
                // example, a request at offset 20 with limit 20 stamped t1, followed by a refresh
                // at t2 > t1, becomes offset 0 with limit 40.
                var queryWithForceObservable = queryObservable.Timestamp()
                    .CombineLatest(Observable.Return(Unit.Default).Concat(queryObservable.SelectAndSwitch(_ => ThrottledForceRefresh(_))).Timestamp(), (queryRequestWithTimestamp, forceWithTimestamp) =>
                        queryRequestWithTimestamp.Timestamp < forceWithTimestamp.Timestamp
                            ? queryRequestWithTimestamp.Value.ToInitialPageRequest()
                            : queryRequestWithTimestamp.Value
                    );

                // The searching flag is raised as each request enters, before the executor is
                // called.
                var resultsObservable = queryWithForceObservable
                    .Do(_ => isSearching(true))
                    .SelectAndSwitch(async queryRequest =>
                    {
                        var resultTask = queryExecutor(queryRequest);
                        // Both tasks start before either is awaited, so results and count load
                        // concurrently. Pages that are not initial skip the count and use -1 to
                        // mean no count.
                        var totalResultCountTask = queryRequest.Reason == QueryRequestReason.InitialPage
                            ? getTotalResultCount(queryRequest.Query)
                            : Task.FromResult(-1);
                        var results = await resultTask.ConfigureAwait(false);
                        var totalResultCount = await totalResultCountTask.ConfigureAwait(false);
                        return (queryRequest, results, totalResultCount);
                    });
                // Each subscriber to the change set starts its own subscription to
                // resultsObservable, and disposing that subscriber ends it. The cache is keyed by
                // node Id, and Cast then exposes the items as INode.
                return ObservableChangeSet.Create<TNode, string>(cache =>
                        {
                            return resultsObservable.Subscribe(tuple =>
                            {
                                var (queryRequest, results, totalResultCount) = tuple;
                                // Because of the -1 marker, the shared total is updated only for
                                // initial pages.
                                if (totalResultCount != -1)
                                {
                                    queryRequest.UpdateTotalResultCount(totalResultCount);
                                }
                                cacheUpdater(queryRequest, cache, results);
                                // Cleared only after the cache update; an error clears it below.
                                isSearching(false);
                            }, ex =>
                            {
                                // On error the flag is cleared and the exception goes to
                                // ReactiveUI's global handler; this results subscription ends
                                // there.
                                isSearching(false);
                                RxApp.DefaultExceptionHandler.OnNext(ex);
                            });
                        }, n => n.Id)
                    .Cast<TNode, string, INode>(tn => tn);
            }, supportedFacetsProvider == null
                    ? null
                    : ObservableCacheEx.ToObservableChangeSet<Facet, string>(Observable.Return(Unit.Default).Concat(ThrottledForceRefresh(null)).SelectAndSwitch(_ => supportedFacetsProvider()), f => f.Name)
                        .RemoveKey()
                )
                ;
        }

        /// <summary>
        /// Adapts one shared refresh stream to the per-request form by returning the same
        /// observable for every request; a null stream stays null, so the silent default applies.
        /// </summary>
        public static IDisposable ConnectProvider<TNode>(this ISearchProvider searchProvider, Func<QueryRequest, Task<IEnumerable<TNode>>> queryExecutor, Func<Query, Task<int>> getTotalResultCount, Func<Task<IReadOnlyCollection<Facet>>> supportedFacetsProvider = null, IObservable<Unit> forceRefresh = null, Action<QueryRequest, ISourceCache<TNode, string>, IEnumerable<TNode>> cacheUpdater = null) where TNode : INode
        {
            return searchProvider.ConnectProvider(queryExecutor, getTotalResultCount, supportedFacetsProvider, forceRefresh == null ? null : new Func<QueryRequest, IObservable<Unit>>(_ => forceRefresh), cacheUpdater);
        }

        /// <summary>
        /// Shortcut with no facet source that takes a per-request refresh factory.
        /// </summary>
        public static IDisposable ConnectProvider<TNode>(this ISearchProvider searchProvider, Func<QueryRequest, Task<IEnumerable<TNode>>> queryExecutor, Func<Query, Task<int>> getTotalResultCount, Func<QueryRequest, IObservable<Unit>> forceRefresh, Action<QueryRequest, ISourceCache<TNode, string>, IEnumerable<TNode>> cacheUpdater = null) where TNode : INode
        {
            return searchProvider.ConnectProvider(queryExecutor, getTotalResultCount, null, forceRefresh, cacheUpdater);
        }

        /// <summary>
        /// Shortcut with no facet source that takes one shared refresh stream; it goes through the
        /// overload that wraps that stream for each request.
        /// </summary>
        public static IDisposable ConnectProvider<TNode>(this ISearchProvider searchProvider, Func<QueryRequest, Task<IEnumerable<TNode>>> queryExecutor, Func<Query, Task<int>> getTotalResultCount, IObservable<Unit> forceRefresh, Action<QueryRequest, ISourceCache<TNode, string>, IEnumerable<TNode>> cacheUpdater = null) where TNode : INode
        {
            return searchProvider.ConnectProvider(queryExecutor, getTotalResultCount, null, forceRefresh, cacheUpdater);
        }
        
        public static IObservable<IChangeSet<INode, string>> ConnectSearcher(this ISearchProvider searchProvider, Query query, out IObservable<bool> isSearching)
        {
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            // The single query becomes a one-element stream, and the searching flag comes from the
            // stream-based overload.
            return searchProvider.ConnectSearcher(Observable.Return(query), out isSearching);
        }

        #endregion

        /// <summary>
        /// Input sequence må ikke udsende duplikeret query
        /// </summary>
        public static IObservable<ISortedChangeSet<INode, string>> ConnectSearcher(this ISearchProvider searchProvider, IObservable<Query> query, out IObservable<bool> isSearching, Func<INode, INode> transformer = null)
        {
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // Each query becomes a request for all rows, with offset 0 and limit int.MaxValue; the
            // transformer is passed on unchanged.
            return searchProvider.ConnectSearcher(query.Select(q => (q, 0, int.MaxValue)), out isSearching, transformer);
        }
        
        public static IObservable<IPagedChangeSet<INode, string>> ConnectSearcher(this ISearchProvider searchProvider, IObservable<(Query query, int offset, int limit)> query, out IObservable<bool> isSearching, Func<INode, INode> transformer = null)
        {
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            // Forwards to the provider, discards its extra out value, and passes the searching
            // flag back to the caller.
            return searchProvider.ConnectSearcher(query, out isSearching, out _, transformer);
        }
    }

}
