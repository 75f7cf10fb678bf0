/*
 * Turns a result type, base and other-results terms, free text and an additional term into a
 * search query, pages it through a search provider and binds the results into a collection that
 * the view supplies. Each change of these inputs scrolls to the top, leaves other-results mode and
 * resets paging. The throttled, de-duplicated input is then built into a Term and sent with a page
 * offset to ConnectSearcher. The published searcher is bound whenever SearchResults is set. Flags
 * for loading, empty texts, count visibility and other results are derived from the result count,
 * search mode and sync progress.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Serilog.Events;


namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class SearchResultsViewModel : ViewModelBase
    {
        /// <summary>
        /// Read-only outputs, each fed by a reactive pipeline built in the constructor and exposed
        /// through the matching get-only property.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _actuallyShowOtherResults;
        private readonly ObservableAsPropertyHelper<bool> _isSearching;
        private readonly ObservableAsPropertyHelper<int> _searchResultCount;
        private readonly ObservableAsPropertyHelper<bool> _showEmptyListText;
        private readonly ObservableAsPropertyHelper<bool> _showEmptySearchText;
        private readonly ObservableAsPropertyHelper<bool> _showSearchResultCount;

        private Term? _additionalTerm;
        private bool _alwaysShowResultCount;
        private Term? _baseTerm;
        private bool _isInSearchMode;
        private Term? _otherResultsBaseTerm;
        private ResultType? _resultType;
        private ICommand? _scrollToTop;
        private ObservableCollectionExtended<INode>? _searchResults;
        private string? _searchText;
        private bool _showOtherResults;
        private object? _sorting;
        /// <summary>
        /// Starts true, so other-results mode can take effect until the view turns it off.
        /// </summary>
        private bool _supportShowOtherResults = true;

        public SearchResultsViewModel(
            INavigationService navigationService,
            ILogger logger,
            ISearchProvider searchProvider,
            ISyncCoordinator syncCoordinator)
            : base(navigationService, logger)
        {
            if (searchProvider == null)
            {
                throw new ArgumentNullException(nameof(searchProvider));
            }

            if (syncCoordinator == null)
            {
                throw new ArgumentNullException(nameof(syncCoordinator));
            }

            // Holds the current page index; every change of the search inputs pushes 0 before the
            // throttled query goes out, so the first request starts at offset 0.
            var page = new BehaviorSubject<int>(50);
            RemainingItemsThresholdReachedCommand = ReactiveCommand.Create(() =>
            {
                // Caps the next page at SearchResultCount / 50 and requests it only once the
                // collection holds at least nextPage * 50 items. Example: count 120, page 1, 100
                // items loaded: Min(2, 2) = 2 and 100 <= 100, so page 2 (offset 100) is pushed;
                // with only 60 items loaded nothing happens.
                int nextPage = Math.Min(
                    SearchResultCount / 50,
                    page.Value + 1);
                if (nextPage * 50 <= (SearchResults?.Count ?? 0))
                {
                    page.OnNext(nextPage);
                }
            });

            // Restarted whenever a query is emitted, and read when results arrive to tell a fresh
            // search from later updates.
            var startedSearch = new Stopwatch();
            // Five inputs trigger a query. The other-results stream passes only true values and is
            // prepended with false, so CombineLatest emits before any toggle. The tuple reads
            // ShowOtherResults from the property, not from the combined flag. No query is built
            // until ResultType has a value. The 250 ms throttle collapses bursts of typing, and
            // DistinctUntilChanged drops identical repeats. Sorting is read when the query is
            // built but does not trigger one.
            IObservable<Query> searchChanges = this
                .WhenAnyValue(
                    vm => vm.ResultType,
                    vm => vm.BaseTerm,
                    vm => vm.SearchText,
                    vm => vm.AdditionalTerm,
                    vm => vm.OtherResultsBaseTerm,
                    (resultType, baseTerm, searchText, additionalTerm, otherResultsBaseTerm) => (
                        resultType,
                        baseTerm,
                        searchText,
                        additionalTerm,
                        otherResultsBaseTerm))
                .Do(_ =>
                {
                    ScrollToTop?.Execute(null);
                    ShowOtherResults = false;
                    page.OnNext(0);
                })
                .CombineLatest(
                    this
                        .WhenAnyValue(
                            vm => vm.ShowOtherResults,
                            vm => vm.SupportShowOtherResults,
                            (showOtherResults, supportShowOtherResults) => showOtherResults &&
                                                                           supportShowOtherResults)
                        .Where(v => v)
                        .Prepend(false),
                    (o, _) => (
                        o.resultType,
                        o.baseTerm,
                        o.searchText,
                        o.additionalTerm,
                        showOtherResults: ShowOtherResults,
                        o.otherResultsBaseTerm))
                .ObserveOn(RxApp.TaskpoolScheduler)
                .Where(t => t.resultType.HasValue)
                .Select(t => (
                    resultType: t.resultType!.Value,
                    t.baseTerm,
                    t.searchText,
                    t.additionalTerm,
                    t.showOtherResults,
                    t.otherResultsBaseTerm))
                .Throttle(TimeSpan.FromMilliseconds(250))
                .DistinctUntilChanged()
                .Select(t =>
                {
                    (var resultType, var baseTerm, string? searchText, var additionalTerm, var showOtherResults,
                        var otherResultsBaseTerm) = t;
                    // Every query is limited to the selected result type and to synced items.
                    bool isInSearchMode = false;
                    Term term = Term
                        .Match(WellKnownFacetNames.Type, resultType)
                        .AndMatch(WellKnownFacetNames.IsSynced, true);

                    // The base term applies only in normal mode; in other-results mode it is
                    // replaced by OtherResultsBaseTerm below.
                    if (baseTerm != null && !showOtherResults)
                    {
                        term = term.And(baseTerm);
                    }

                    if (showOtherResults && otherResultsBaseTerm != null)
                    {
                        term = term.And(otherResultsBaseTerm);
                    }

                    // Whitespace-only text is ignored. Example: "  " with no additional term
                    // leaves isInSearchMode false.
                    if (!String.IsNullOrWhiteSpace(searchText))
                    {
                        term = term.AndMatch(WellKnownFacetNames.Text, searchText);
                        isInSearchMode = true;
                    }

                    // An additional term also counts as search mode, even with empty text.
                    if (additionalTerm != null)
                    {
                        term = term.And(additionalTerm);
                        isInSearchMode = true;
                    }

                    return (isInSearchMode, term);
                })
                .Select(t => (t.isInSearchMode, query: new Query(t.term, Renvinia.Quality2Go.Contracts.Common.Search.Sorting.Parse(Sorting))))
                .Do(p =>
                {
                    // Marks the start of this query for the one-second scroll check in the results
                    // binding.
                    startedSearch.Restart();
                    IsInSearchMode = p.isInSearchMode;
                })
                .Select(p => p.query);

            // Each query is combined with the distinct page index, giving offset page * 50 and
            // size 50, so a page change alone re-requests the same query at a new offset. Example:
            // page 2 gives by = 100. Publish shares one search between the binding and its
            // outputs.
            var searcher = searchProvider
                .ConnectSearcher(
                    searchChanges
                        .CombineLatest(
                            page.DistinctUntilChanged(),
                            (query, by) => (query, by: by * 50, page: 50)),
                    out IObservable<bool> isSearching,
                    out IObservable<int> searchResultCount)
                .Publish();

            // The count reported by the searcher, starting at 0 before any search finishes.
            _searchResultCount = searchResultCount
                .Select(v => v)
                .ToPropertyWithDisposer(this, nameof(SearchResultCount), initialValue: 0);

            // Holds the binding of the searcher to the current results collection and is disposed
            // together with the view model.
            var searchResultsSubscription = new SerialDisposable()
                .DisposeWith(this);

            // Results are bound only once the view provides a non-null collection; each new
            // collection gets its own binding into the serial disposable.
            this
                .WhenAnyValue(vm => vm.SearchResults)
                .Where(o => o != null)
                .Subscribe(o =>
                {
                    searcher
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Bind(o)
                        .Subscribe(_ =>
                        {
                            // If a search-mode query with a base term finds nothing, switches to
                            // other results. The |= only ever sets the flag here. Setting it to
                            // true fires the trigger stream, and when SupportShowOtherResults is
                            // on, the query is rebuilt with OtherResultsBaseTerm instead of
                            // BaseTerm.
                            ShowOtherResults |= SearchResultCount == 0 &&
                                                BaseTerm != null &&
                                                IsInSearchMode;
                            // Updates within one second of a query scroll to the top; later ones,
                            // such as further pages, keep the scroll position.
                            if (startedSearch.ElapsedMilliseconds < 1000)
                            {
                                ScrollToTop?.Execute(null);
                            }
                        })
                        .DisposeWith(searchResultsSubscription);
                });

            // Connecting starts the shared pipeline; before this call no query reaches the
            // provider.
            searcher
                .Connect()
                .DisposeWith(this);

            // Drops the leading false values so IsSearching and the loading logic first react once
            // a search actually starts.
            isSearching = isSearching.SkipWhile(v => !v);

            ConfigureSearchIsLoading(this, syncCoordinator, isSearching);

            _isSearching = isSearching
                .ToPropertyWithDisposer(this, nameof(IsSearching))
                .DisposeWith(this);

            // The count is shown only when positive and either always requested or in search mode.
            _showSearchResultCount = this
                .WhenAnyValue(
                    vm => vm.SearchResultCount,
                    vm => vm.AlwaysShowResultCount,
                    vm => vm.IsInSearchMode,
                    (searchResultCount, alwaysShowResultCount, isInSearchMode) => (
                        searchResultCount > 0) && (alwaysShowResultCount || isInSearchMode))
                .ToPropertyWithDisposer(this, nameof(ShowSearchResultCount));

            // Shown when there are no results outside search mode and nothing is loading. A true
            // value appears after one second and a false value at once; SelectAndSwitch drops a
            // pending delayed value if the inputs change first.
            _showEmptyListText = this
                .WhenAnyValue(
                    vm => vm.SearchResultCount,
                    vm => vm.IsInSearchMode,
                    vm => vm.IsLoading,
                    (searchResultCount, isInSearchMode, isLoading) => searchResultCount == 0 && !isInSearchMode &&
                                                                      !isLoading)
                .SelectAndSwitch(
                    v => Observable.Return(v)
                        .Delay(v ? TimeSpan.FromSeconds(1) : TimeSpan.Zero))
                .ToPropertyWithDisposer(this, nameof(ShowEmptyListText));

            // The non-short-circuit operators group as ((count == 0 | showOtherResults) &
            // isInSearchMode) && !isLoading: in search mode and not loading, with either no
            // results or the other-results fallback active.
            _showEmptySearchText = this
                .WhenAnyValue(
                    vm => vm.SearchResultCount,
                    vm => vm.IsInSearchMode,
                    vm => vm.ShowOtherResults,
                    vm => vm.IsLoading,
                    (searchResultCount, isInSearchMode, showOtherResults, isLoading) =>
                        ((searchResultCount == 0) |
                         showOtherResults) &
                        isInSearchMode &&
                        !isLoading)
                .ToPropertyWithDisposer(this, nameof(ShowEmptySearchText));

            // Other results count as shown only when that mode is on and it actually returned
            // items.
            _actuallyShowOtherResults = this
                .WhenAnyValue(
                    vm => vm.ShowOtherResults,
                    vm => vm.SearchResultCount,
                    (showOtherResults, searchResultCount) => showOtherResults && (searchResultCount > 0))
                .ToPropertyWithDisposer(this, nameof(ActuallyShowOtherResults));
        }

        public bool ActuallyShowOtherResults => _actuallyShowOtherResults.Value;
        public bool IsSearching => _isSearching.Value;

        public ICommand? RemainingItemsThresholdReachedCommand { get; }

        public int SearchResultCount => _searchResultCount.Value;

        public bool ShowEmptyListText => _showEmptyListText.Value;

        public bool ShowEmptySearchText => _showEmptySearchText.Value;

        public bool ShowSearchResultCount => _showSearchResultCount.Value;

        /// <summary>
        /// Gets or sets an additional term.
        /// </summary>
        public Term? AdditionalTerm
        {
            get => _additionalTerm;
            set => this.RaiseAndSetIfChanged(ref _additionalTerm, value);
        }

        /// <summary>
        /// Gets or sets the flag whether result count shall be always shown or only in search mode.
        /// </summary>
        public bool AlwaysShowResultCount
        {
            get => _alwaysShowResultCount;
            set => this.RaiseAndSetIfChanged(ref _alwaysShowResultCount, value);
        }

        /// <summary>
        /// Gets or sets a base term.
        /// </summary>
        public Term? BaseTerm
        {
            get => _baseTerm;
            set => this.RaiseAndSetIfChanged(ref _baseTerm, value);
        }

        /// <summary>
        /// Gets whether search is in searching mode.
        /// </summary>
        public bool IsInSearchMode
        {
            get => _isInSearchMode;
            private set => this.RaiseAndSetIfChanged(ref _isInSearchMode, value);
        }

        /// <summary>
        /// Gets or sets a term with other results base.
        /// </summary>
        public Term? OtherResultsBaseTerm
        {
            get => _otherResultsBaseTerm;
            set => this.RaiseAndSetIfChanged(ref _otherResultsBaseTerm, value);
        }

        public ResultType? ResultType
        {
            get => _resultType;
            set
            {
                // Null is allowed and pauses searching, because the pipeline filters it out;
                // non-null values must be defined members of the enum.
                if (value.HasValue && !value.Value.IsValueDefined())
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                this.RaiseAndSetIfChanged(ref _resultType, value);
            }
        }

        public ICommand? ScrollToTop
        {
            get => _scrollToTop;
            set => this.RaiseAndSetIfChanged(ref _scrollToTop, value);
        }

        public ObservableCollectionExtended<INode>? SearchResults
        {
            get => _searchResults;
            set => this.RaiseAndSetIfChanged(ref _searchResults, value);
        }

        public string? SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public bool ShowOtherResults
        {
            get => _showOtherResults;
            set => this.RaiseAndSetIfChanged(ref _showOtherResults, value);
        }

        /// <summary>
        /// Parsed by Sorting.Parse each time a query is built, so a change takes effect only with
        /// the next input change.
        /// </summary>
        public object? Sorting
        {
            get => _sorting;
            set => this.RaiseAndSetIfChanged(ref _sorting, value);
        }

        public bool SupportShowOtherResults
        {
            get => _supportShowOtherResults;
            set => this.RaiseAndSetIfChanged(ref _supportShowOtherResults, value);
        }

        /// <summary>
        /// Loading is true while there are no results and either a sync is in progress or no search
        /// has started yet. hasSearched latches on the first true searching value. Example: count
        /// 0, not syncing, not searching, hasSearched true gives false. The 10 ms throttle smooths
        /// quick flips.
        /// </summary>
        private static void ConfigureSearchIsLoading(
            SearchResultsViewModel viewModel,
            ISyncCoordinator syncCoordinator,
            IObservable<bool> searching)
        {
            bool hasSearched = false;
            viewModel.ConfigureIsLoading(
                viewModel
                    .WhenAnyValue(vm => vm.SearchResultCount)
                    .CombineLatest(
                        syncCoordinator
                            .ConnectProgressChanged()
                            .Select(p => p.Status.IsInProgress()),
                        searching,
                        (searchResultCount, isSyncing, isSearching) => (searchResultCount, isSyncing, isSearching))
                    .DistinctUntilChanged()
                    .Select(p =>
                    {
                        // Once set, hasSearched stays true for the life of this pipeline, so a
                        // later idle state with zero results no longer counts as loading unless a
                        // sync is running.
                        hasSearched |= p.isSearching;
                        bool isLoading = p.searchResultCount == 0 &&
                                         (p.isSyncing || (!p.isSearching && !hasSearched));

                        // The level check avoids building the interpolated message when verbose
                        // logging is off.
                        if (viewModel.Logger.IsEnabled(LogEventLevel.Verbose))
                        {
                            viewModel.Logger.Verbose(
                                $"(searchResultCount: {p.searchResultCount}, isSyncing: {p.isSyncing}, " +
                                $"isSearching: {p.isSearching}, hasSearched: {hasSearched}) => {isLoading}");
                        }

                        return isLoading;
                    })
                    .DistinctUntilChanged()
                    .Throttle(TimeSpan.FromMilliseconds(10)),
                true);
        }
    }
}
