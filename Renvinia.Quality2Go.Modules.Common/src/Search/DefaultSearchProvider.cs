/*
 * Merges search results and facets from registered query connectors into shared reactive streams.
 * ConnectProvider adds a connector and, optionally, a published facet stream whose bound
 * collection is placed in the facet list; the returned disposable undoes each addition.
 * ConnectFacets connects all facet streams once, then flattens every facet list and merges facets
 * that share a name. ConnectSearcher switches over the current connector set, feeds each connector
 * requests built from the replayed query, and merges, sorts and pages the results. It also tracks
 * which connectors are still searching, so that it can report progress and emit an empty result
 * set when a query finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using ReactiveUI;

namespace Renvinia.Quality2Go.Modules.Common.Search
{
  public class DefaultSearchProvider : ISearchProvider
  {
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    /// <summary> Lazy connection of the operation of the facet observables supplied by registered QueryConnectors.
    /// Ensures single connect.
    /// </summary>
    private readonly IConnectableObservable<Unit> _facetProviderObservablesConnector;

    /// <summary> The mentioned facet observables. </summary>
    private readonly SourceList<IConnectableObservable<Unit>> _facetProviderObservables =
      new SourceList<IConnectableObservable<Unit>>();

    /// <summary> The subscription handle for the connection of the facet observables connection. </summary>
    private readonly SerialDisposable _facetProviderObservablesConnectorSubscription = new SerialDisposable();

    /// <summary> The list of hosted facet lists. </summary>
    private readonly SourceList<ReadOnlyObservableCollection<Facet>> _facets = new SourceList<ReadOnlyObservableCollection<Facet>>();

    /// <summary> Collection of the registered QueryConnectors. </summary>
    private readonly SourceList<QueryConnector> _providers = new SourceList<QueryConnector>();

    /// <summary> Initializes a new instance of the <see cref="DefaultSearchProvider" /> class.</summary>
    public DefaultSearchProvider()
    {
      // Registering the serial handle here means disposing the instance also ends the facet
      // connection and blocks any later reconnect.
      _facetProviderObservablesConnectorSubscription.DisposeWith(_disposables);

      // Each facet stream is connected when it enters the list, and DisposeMany ends that
      // connection when it is removed. Publish defers all of this until
      // ConnectFacetProviderObservables calls Connect.
      _facetProviderObservablesConnector = _facetProviderObservables
        .Connect()
        .Transform(o => o.Connect())
        .DisposeMany()
        .Select(_ => Unit.Default)
        .Publish();
    }

    /// <summary> Connects facets. </summary>
    /// <returns> The facets. </returns>
    public IObservable<IChangeSet<Facet, string>> ConnectFacets()
    {
      // The bound facet collections only fill after this connection, so the first call starts them
      // for every registered provider.
      ConnectFacetProviderObservables();

      // Example: two providers with facet "Color" holding {Red, Blue} and {Blue, Green} give one
      // "Color" facet holding {Red, Blue, Green}.
      return _facets
        .Connect()
        .TransformMany(l => l)
        .GroupOn(f => f.Name)
        .Transform(CombineFacets)
        .AddKey(f => f.Name);
    }

    /// <summary> Connects a registered provider to potential facet sources. </summary>
    /// <param name="queryConnector"> The QueryConnector implementation registered. </param>
    /// <param name="supportedFacetsObservable"> The supported facets observable. </param>
    /// <returns> A disposable object to stop everything. </returns>
    public IDisposable ConnectProvider(
      QueryConnector queryConnector,
      IObservable<IChangeSet<Facet>> supportedFacetsObservable = null)
    {
      if (queryConnector == null) throw new ArgumentNullException(nameof(queryConnector));

      _providers.Add(queryConnector);
      // Removal is deferred to the returned disposable, so the connector stays registered until
      // the caller disposes it.
      var disposeProvider = Disposable.Create(() => _providers.Remove(queryConnector));

      // Without facets, disposing only unregisters the connector.
      if (supportedFacetsObservable == null)
        return disposeProvider;

      // Binding the valueUpdated observable helps to keep everything read-write thread-safe.
      //
      var facetsProviderObservable = supportedFacetsObservable
        .Bind(out var supportedFacets)
        .Select(_ => Unit.Default)
        .Publish();

      _facetProviderObservables.Add(facetsProviderObservable);
      var disposeFacetObservables = Disposable.Create(() => _facetProviderObservables.Remove(facetsProviderObservable));

      // This collection stays empty until the stream added above is connected through the shared
      // connector.
      _facets.Add(supportedFacets);
      var removeFacets = Disposable.Create(() => _facets.Remove(supportedFacets));

      return new CompositeDisposable(disposeProvider, disposeFacetObservables, removeFacets).DisposeWith(_disposables, true);
    }

    public IObservable<IPagedChangeSet<INode, string>> ConnectSearcher(
      IObservable<(Query query, int skip, int take)> query,
      out IObservable<bool> isSearching,
      out IObservable<int> totalResultCount,
      Func<INode, INode> transformer = null)
    {
      // Replay(1) gives each connector that subscribes late the latest query. It is connected only
      // when the returned observable is subscribed.
      var publishedQuery = query.Replay(1);

      // Keyed by the connector itself, so a connector is counted once however often it is flagged.
      var providerIsSearching = new SourceCache<QueryConnector, QueryConnector>(v => v);

      var emptyResultSubject = new Subject<ISortedChangeSet<INode, string>>();
      // These are shared by every provider set and subscription below. resultCount is a running
      // total, and resultUpdated is false from a query change until the next result change set
      // arrives.
      var resultCount = 0;
      var resultUpdated = true;

      // This just sums all totalResultCounters included
      //
      var totalResultCounter = new ReplaySubject<IEnumerable<IObservable<int>>>(1);
      // CombineLatest waits until every counter has a value, then re-sums on each change.
      totalResultCount = totalResultCounter.SelectAndSwitch(counters => counters.CombineLatest(counts => counts.Sum()));

      // Combine all providers to combinedResults
      //
      var combinedResults = _providers
        .Connect()
        .ToCollection()
        .SelectAndSwitch(providers =>
          Observable.Create<IChangeSet<INode, string>>(o =>
          {
            var counters = new List<IObservable<int>>();

            // Mark all providers as searching whenever the query changes.
            //
            var searchUpdateDisposable = publishedQuery.Subscribe(
              _ =>
              {
                resultUpdated = false;
                // Every connector counts as searching until its own callback clears it.
                providerIsSearching.AddOrUpdate(providers);
              });

            var subscriptions = new CompositeDisposable(
              searchUpdateDisposable,
              providers.Select(qc =>
                {
                  // One replayable counter per connector, handed to every request so the connector
                  // can report its total.
                  var resultCounter = new ReplaySubject<int>(1);
                  counters.Add(resultCounter);

                  return qc
                    .Invoke(ToQueryRequests(publishedQuery, resultCounter), v =>
                    {
                      // The connector's callback sets or clears its searching flag.
                      if (v)
                        providerIsSearching.AddOrUpdate(qc);
                      else
                        providerIsSearching.RemoveKey(qc);
                    })
                    .ObserveOn(RxApp.TaskpoolScheduler);
                })
                .ToImmutableList()
                .Or()
                .Subscribe(o));

            totalResultCounter.OnNext(counters);
            return subscriptions;
          })
        )
        .Do(a =>
        {
          resultUpdated = true;
          // Example: a change set with 5 adds and 2 removes raises resultCount by 3.
          resultCount += a.Adds - a.Removes;
        });

      // Transform if needed (passthrough if not needed)
      //
      if (transformer != null)
        combinedResults = combinedResults
          .Transform(transformer)
          .DisposeMany();

      // Sort, Emit empty if needed
      //
      var pagedResults = combinedResults
        .Sort(publishedQuery.Select(tuple => tuple.query.Sorting.Comparer), SortOptimisations.None, 100)
        .Merge(emptyResultSubject)
        .Page(publishedQuery.Select(tuple => new PageRequest(0, tuple.skip + tuple.take)));

      // For the searching flags for each result set
      //
      isSearching = providerIsSearching.CountChanged.Select(c => c > 0);

      // Emit an empty result set when no provider is searching and nothing was found after a query change.
      //
      var emptyResultEmitter = providerIsSearching.CountChanged
        .Delay(TimeSpan.FromSeconds(1), RxApp.TaskpoolScheduler)    // Deals with initial empty call
        .Where(c => c == 0 && resultCount == 0 && !resultUpdated)
        .Subscribe(_ => emptyResultSubject.OnNext(EmptySortedChangeSet.Instance));

      // Subscribing wires pagedResults before publishedQuery.Connect, so no first query reaches
      // connectors before the pipeline listens. Disposing tears down the searching cache and the
      // empty-result timer.
      return Observable.Create<IPagedChangeSet<INode, string>>(
        o => new CompositeDisposable(pagedResults.SubscribeSafe(o), publishedQuery.Connect(), providerIsSearching, emptyResultEmitter));
    }

    /// <summary> Releases the resources. </summary>
    public void Dispose()
    {
      _providers.Dispose();
      _facets.Dispose();
      _disposables.Dispose();
    }

    private void ConnectFacetProviderObservables()
    {
      // Fast check without the lock; the check is repeated inside the lock so that concurrent
      // callers connect only once.
      if (_facetProviderObservablesConnectorSubscription.Disposable != null || _facetProviderObservablesConnectorSubscription.IsDisposed)
        return;

      lock (_facetProviderObservablesConnectorSubscription)
      {
        if (_facetProviderObservablesConnectorSubscription.Disposable != null ||
            _facetProviderObservablesConnectorSubscription.IsDisposed) return;

        // Stored in the serial handle so that it is disposed with the instance.
        _facetProviderObservablesConnectorSubscription.Disposable = _facetProviderObservablesConnector.Connect();
      }
    }

    /// <summary>
    /// Values are unioned without duplicates, and the result supports full-text search if any
    /// grouped facet does.
    /// </summary>
    private static Facet CombineFacets(IGroup<Facet, string> facets) =>
      new Facet(
        facets.GroupKey,
        facets.List.Items
          .SelectMany(f => f.PotentialValues)
          .Distinct()
          .ToImmutableList(),
        facets.List.Items.Any(f => f.SupportsFullTextSearch));

    /// <summary>
    /// Example: query A then the same A instance with a higher skip gives InitialPage then
    /// NextPage. A new Query instance, even an equal one, restarts at InitialPage.
    /// </summary>
    internal static IObservable<QueryRequest> ToQueryRequests(
      IObservable<(Query query, int skip, int take)> queryObservable,
      ISubject<int> totalResultCounter)
    {
      // Captured once per call and shared by all subscribers of the returned observable.
      Query previousQuery = null;

      return queryObservable.Select(tuple =>
      {
        var (currentQuery, skip, take) = tuple;
        var reason = ReferenceEquals(previousQuery, currentQuery)
          ? QueryRequestReason.NextPage
          : QueryRequestReason.InitialPage;
        previousQuery = currentQuery;

        return new QueryRequest(reason, currentQuery, skip, take, totalResultCounter);
      });
    }

    #region Nested type: EmptySortedChangeSet

    /// <summary>
    /// A change set with no changes, merged in before paging so that a query with no hits still
    /// produces an emission.
    /// </summary>
    private class EmptySortedChangeSet : ChangeSet<INode, string>, ISortedChangeSet<INode, string>
    {
      public static readonly ISortedChangeSet<INode, string> Instance = new EmptySortedChangeSet();

      public IKeyValueCollection<INode, string> SortedItems { get; } = EmptyKeyValueCollection.Instance;

      /// <inheritdoc />
      public EmptySortedChangeSet()
      {
      }
    }

    #endregion

    #region Nested type: EmptyKeyValueCollection

    /// <summary>
    /// Always empty: Count stays 0, enumeration yields nothing, and the indexer throws for any
    /// index.
    /// </summary>
    private class EmptyKeyValueCollection : IKeyValueCollection<INode, string>
    {
      public static readonly IKeyValueCollection<INode, string> Instance = new EmptyKeyValueCollection();

      public int Count { get; }

      public SortOptimisations Optimisations { get; }

      public IComparer<KeyValuePair<string, INode>> Comparer { get; } =
        Comparer<KeyValuePair<string, INode>>.Default;

      public SortReason SortReason { get; }

      public KeyValuePair<string, INode> this[int index] => throw new ArgumentOutOfRangeException(nameof(index));

      public IEnumerator<KeyValuePair<string, INode>> GetEnumerator() { yield break; }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    #endregion
  }
}
