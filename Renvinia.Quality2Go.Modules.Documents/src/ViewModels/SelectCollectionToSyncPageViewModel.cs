/*
 * Lets the user choose which collections are synced. InitializeAsync runs a collection search
 * driven by SearchText, wraps each result in a SyncCollectionViewModel, sorts the rows by
 * publisher then title and binds them into CollectionsAndHeaders. All rows share the
 * _syncedCollections cache of selected ids: it is filled from the provider's synced list, and each
 * row's IsSynced both writes to and reads from it. Save sends the cached ids to the provider and
 * goes back, and it can run only while IsLoadingObservable reports false.
 */
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Documents;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class SelectCollectionToSyncPageViewModel : ViewModelBase, IInitializeAsync
    {
        private readonly ICollectionProvider _collectionProvider;

        /// <summary>
        /// Keyed by the id itself, so an id is held at most once and adding it again updates it in
        /// place.
        /// </summary>
        private readonly SourceCache<string, string> _syncedCollections = new(v => v);

        private readonly BehaviorSubject<bool> _isLoading;

        private readonly ISearchProvider _searchProvider;

        private string _searchText;

        public IObservableCollection<SyncCollectionViewModel> CollectionsAndHeaders { get; } = new ObservableCollectionExtended<SyncCollectionViewModel>();

        public System.Windows.Input.ICommand Save { get; }

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public SelectCollectionToSyncPageViewModel(
            INavigationService navigationService,
            ILogger logger,
            ISearchProvider searchProvider,
            ICollectionProvider collectionProvider) : base(navigationService, logger)
        {
            _searchProvider = searchProvider ?? throw new ArgumentNullException(nameof(searchProvider));
            _collectionProvider = collectionProvider ?? throw new ArgumentNullException(nameof(collectionProvider));

            // Starts as true so the page shows as loading until the first search results arrive.
            _isLoading = new BehaviorSubject<bool>(true);
            ConfigureIsLoading(_isLoading, true);

            Save = ReactiveCommand.CreateFromTask(async () =>
            {
                // Raising the flag also disables Save through its canExecute, which blocks a
                // second save while this one is running.
                _isLoading.OnNext(true);
                try
                {
                    await collectionProvider.SetSyncedCollectionsAsync(_syncedCollections.Items).ConfigureAwait(true);
                    await NavigationService.GoBackAsync().ConfigureAwait(true);
                }
                finally
                {
                    // Runs even if saving or navigating throws, so the page never stays stuck in
                    // the loading state.
                    _isLoading.OnNext(false);
                }                
            },
                IsLoadingObservable
                    .Select(v => !v)
                    .ObserveOn(RxApp.MainThreadScheduler))
                .DisposeWith(this);
        }

        public async Task InitializeAsync(INavigationParameters parameters)
        {
            // Each SearchText change produces a new query that matches only collection results.
            // WhenAnyValue also emits the current value when subscribed.
            System.IObservable<Query> filter = this
                .WhenAnyValue(vm => vm.SearchText)
                .Select(s => new Query(Term.MatchTypeAndText(ResultType.Collection, s), null));

            var getSynceCollectionsTask = _collectionProvider
                .GetSyncedCollections()
                .ContinueWith(t => 
                {
                    // Replaces the cache contents with the provider's ids. Ids are compared by
                    // value, so only the differences cause add or remove changes, which existing
                    // rows see through Watch.
                    _syncedCollections.EditDiff(t.Result.Select(c => c.Id), (v1, v2) => v1 == v2);
                });

            System.IObservable<bool> b = null;
            // Results leave the search on the task pool, are cast to collections, wrapped as rows,
            // sorted with the rows' CompareTo, and then bound into CollectionsAndHeaders.
            _searchProvider
                .ConnectSearcher(filter, out b)
                .ObserveOn(RxApp.TaskpoolScheduler)
                .Cast(n => (ICollection)n)
                .Transform(c => new SyncCollectionViewModel(c, _syncedCollections))
                .Sort(Comparer<SyncCollectionViewModel>.Default)
                .BindAndSubscribe(
                    CollectionsAndHeaders,
                    this,
                    _ =>
                    {
                        // The indicator turns off once a result set has arrived, including an
                        // empty one.
                        _isLoading.OnNext(false);
                    });

            // InitializeAsync completes only after the synced ids are loaded. The search pipeline
            // above keeps running on its own.
            await getSynceCollectionsTask.ConfigureAwait(false);
        }

        /// <summary>
        /// A single row. It keeps no flag of its own; its selection state lives in the shared
        /// cache.
        /// </summary>
        public class SyncCollectionViewModel : ReactiveObject, IComparable<SyncCollectionViewModel>, IComparable, IDisposable
        {
            private readonly ObservableAsPropertyHelper<bool> _isSynced;

            private readonly ISourceCache<string, string> _syncedCollections;

            public string Id { get; }
            public bool IsSynced
            {
                get => _isSynced.Value;
                // Changes only the shared cache. The getter reflects the change later, when Watch
                // reports it on the main thread.
                set
                {
                    if (value)
                    {
                        _syncedCollections.AddOrUpdate(Id);
                    }
                    else
                    {
                        _syncedCollections.RemoveKey(Id);
                    }
                }
            }
            public string Publisher { get; }
            public string Title { get; }

            private readonly CompositeDisposable _disposables = new CompositeDisposable();

            public SyncCollectionViewModel(
                ICollection collection,
                ISourceCache<string, string> syncedCollections)
            {
                _syncedCollections = syncedCollections;
                Id = collection.Id;
                Publisher = collection.Publisher;
                Title = collection.Title;
                // Runs before _isSynced exists. This is possible because the setter only touches
                // the cache, and it seeds the cache from the collection's own flag.
                IsSynced = collection.IsSynced;
                _isSynced = _syncedCollections
                    .Watch(Id)
                    .Select(c => c.Reason == ChangeReason.Add)
                    .ToProperty(this, nameof(IsSynced), false, RxApp.MainThreadScheduler)
                    .DisposeWith(_disposables);
            }

            /// <summary>
            /// Sorts by publisher, then by title, using current-culture rules, so ("A","Z") comes
            /// before ("B","A"). A null other returns -1.
            /// </summary>
            public int CompareTo(SyncCollectionViewModel other)
            {
                if (other is null) return -1;

                //only alphabetical ordering
                var c = StringComparer.CurrentCulture.Compare(Publisher, other.Publisher);
                if (c != 0)
                {
                    return c;
                }
                c = StringComparer.CurrentCulture.Compare(Title, other.Title);
                return c;
            }

            /// <summary>
            /// Ends the Watch subscription on the shared cache.
            /// </summary>
            public void Dispose() => _disposables?.Dispose();
            /// <summary>
            /// A non-row argument becomes null through the as cast, so it returns -1.
            /// </summary>
            int IComparable.CompareTo(object obj) => CompareTo(obj as SyncCollectionViewModel);
        }
    }
}
