/*
 * Shows search results by forwarding most of its bindable properties into its view model and
 * handing the view model the list's node collection and a scroll-to-top command. Changes flow one
 * way through the Create helper: each property-changed callback pushes the new value into the view
 * model or runs a view-side action. IsInSearchMode flows the other way, from the view model back
 * onto this view on the main thread. The constructor calls InitializeComponent before it touches
 * List, which the rest of the constructor needs.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    /// <summary>
    /// The synced nodes of one <see cref="ResultType"/> that match the terms and the search text,
    /// loaded page by page as the list scrolls.
    /// </summary>
    public partial class SearchResults : ContentViewWithViewModel<SearchResultsViewModel>
    {
        /// <summary>
        /// Each Create call pairs a property with the view-model setter it feeds; a bindable
        /// property only calls back when its value actually changes, so setting the same value
        /// twice pushes once.
        /// </summary>
        public static readonly BindableProperty AdditionalTermProperty = Create<Term>(nameof(AdditionalTerm), (vm, v) => vm.AdditionalTerm = v);
        public static readonly BindableProperty AlwaysShowResultCountProperty = Create<bool>(nameof(AlwaysShowResultCount), (vm, v) => vm.AlwaysShowResultCount = v);
        public static readonly BindableProperty BaseTermProperty = Create<Term>(nameof(BaseTerm), (vm, v) => vm.BaseTerm = v);
        /// <summary>
        /// Properties created without a toViewModel action are read only by the view's own bindings
        /// and never reach the view model.
        /// </summary>
        public static readonly BindableProperty EmptyListTextProperty = Create<string>(nameof(EmptyListText));
        public static readonly BindableProperty EmptySearchTextProperty = Create<string>(nameof(EmptySearchText));
        /// <summary>
        /// The changed callback re-registers the list with PageScrolling whenever the value flips
        /// after construction.
        /// </summary>
        public static readonly BindableProperty HandleScrollingProperty = Create<bool>(nameof(HandleScrolling), defaultValue: true,
            changed: (view, v) => PageScrolling.SetRegisterAsScroller(view.List, v));
        public static readonly BindableProperty HeaderHeightProperty = Create<double>(nameof(HeaderHeight));
        public static readonly BindableProperty IsInSearchModeProperty = Create<bool>(nameof(IsInSearchMode));
        public static readonly BindableProperty OtherResultsBaseTermProperty = Create<Term>(nameof(OtherResultsBaseTerm), (vm, v) => vm.OtherResultsBaseTerm = v);
        public static readonly BindableProperty OtherResultsTitleProperty = Create<string>(nameof(OtherResultsTitle));
        public static readonly BindableProperty ResultTypeProperty = Create<ResultType>(nameof(ResultType), (vm, v) => vm.ResultType = v);
        public static readonly BindableProperty SearchTextProperty = Create<string>(nameof(SearchText), (vm, v) => vm.SearchText = v);
        public static readonly BindableProperty SortingProperty = Create<object>(nameof(Sorting), (vm, v) => vm.Sorting = v);
        public static readonly BindableProperty ShowFavoriteButtonProperty = Create<bool>(nameof(ShowFavoriteButton), defaultValue: true);
        /// <summary>
        /// Defaults to true, and a default raises no property-changed callback, so the view model
        /// hears of this value only when a binding changes it.
        /// </summary>
        public static readonly BindableProperty SupportShowOtherResultsProperty = Create<bool>(nameof(SupportShowOtherResults), (vm, v) => vm.SupportShowOtherResults = v, true);

        public SearchResults()
        {
            InitializeComponent();

            // Needed because the default value of HandleScrolling never triggers its changed
            // callback.
            PageScrolling.SetRegisterAsScroller(List, HandleScrolling);
            // The view model fills the same collection that NodeList uses as its ItemsSource, so
            // results show without a separate binding.
            ViewModel.SearchResults = List.Nodes;
            ViewModel.ScrollToTop = new Command(() =>
            {
                // Scrolling to index 0 needs an item there, so with no nodes the command does
                // nothing.
                if (List.Nodes.Count > 0)
                {
                    List.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
                }
            });
            // The view model may change IsInSearchMode off the UI thread; ObserveOn moves the
            // write to this bindable property onto the main thread.
            ViewModel.WhenAnyValue(vm => vm.IsInSearchMode)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(v => IsInSearchMode = v);
        }

        public Term AdditionalTerm { get => (Term)GetValue(AdditionalTermProperty); set => SetValue(AdditionalTermProperty, value); }

        public bool AlwaysShowResultCount { get => (bool)GetValue(AlwaysShowResultCountProperty); set => SetValue(AlwaysShowResultCountProperty, value); }

        public Term BaseTerm { get => (Term)GetValue(BaseTermProperty); set => SetValue(BaseTermProperty, value); }

        public string EmptyListText { get => (string)GetValue(EmptyListTextProperty); set => SetValue(EmptyListTextProperty, value); }

        public string EmptySearchText { get => (string)GetValue(EmptySearchTextProperty); set => SetValue(EmptySearchTextProperty, value); }

        /// <summary>
        /// Whether the list's scrolling drives the page's scroll effects (on by default).
        /// </summary>
        public bool HandleScrolling { get => (bool)GetValue(HandleScrollingProperty); set => SetValue(HandleScrollingProperty, value); }

        /// <summary>
        /// Blank space above the results, under the page's own header.
        /// </summary>
        public double HeaderHeight { get => (double)GetValue(HeaderHeightProperty); set => SetValue(HeaderHeightProperty, value); }

        /// <summary>
        /// Set by the view model: whether search text or an additional term narrows the results.
        /// </summary>
        public bool IsInSearchMode { get => (bool)GetValue(IsInSearchModeProperty); set => SetValue(IsInSearchModeProperty, value); }

        public Term OtherResultsBaseTerm { get => (Term)GetValue(OtherResultsBaseTermProperty); set => SetValue(OtherResultsBaseTermProperty, value); }

        /// <summary>
        /// Shown above the wider results; null shows the default title.
        /// </summary>
        public string OtherResultsTitle { get => (string)GetValue(OtherResultsTitleProperty); set => SetValue(OtherResultsTitleProperty, value); }

        public ResultType ResultType { get => (ResultType)GetValue(ResultTypeProperty); set => SetValue(ResultTypeProperty, value); }

        public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }

        /// <summary>
        /// The order of the results, e.g. "!modified,title" (see Sorting.Parse); none gives the default.
        /// </summary>
        public object Sorting { get => GetValue(SortingProperty); set => SetValue(SortingProperty, value); }

        public bool ShowFavoriteButton { get => (bool)GetValue(ShowFavoriteButtonProperty); set => SetValue(ShowFavoriteButtonProperty, value); }

        public bool SupportShowOtherResults { get => (bool)GetValue(SupportShowOtherResultsProperty); set => SetValue(SupportShowOtherResultsProperty, value); }

        /// <summary>
        /// A property whose changes go to the view model, or to changed.
        /// </summary>
        private static BindableProperty Create<T>(string name, Action<SearchResultsViewModel, T> toViewModel = null, T defaultValue = default,
            Action<SearchResults, T> changed = null) =>
            BindableProperty.Create(name, typeof(T), typeof(SearchResults), defaultValue, propertyChanged: (bindable, oldValue, newValue) =>
            {
                // The callback is static, so the instance comes from bindable; both actions get
                // the same cast value, the view model first.
                var view = (SearchResults)bindable;
                toViewModel?.Invoke(view.ViewModel, (T)newValue);
                changed?.Invoke(view, (T)newValue);
            });
    }
}
