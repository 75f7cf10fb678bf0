/*
 * Builds the quickguide page's state from the search provider's facet stream. It keeps only the
 * quickguide-category facet, flattens that facet's potential values into a bound collection sorted
 * case-insensitively in the current culture, and ends loading when values arrive or the facet
 * turns out to be empty. Two derived flags then choose between showing the category list and an
 * empty-text message, recomputed from loading state, category presence and search mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using DynamicData;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class QuickguidesPageViewModel : ViewModelBase
    {
        private readonly ReadOnlyObservableCollection<FacetValue> _categories;
        private readonly ObservableAsPropertyHelper<bool> _showCategories;
        private readonly ObservableAsPropertyHelper<bool> _showEmptyText;
        private bool _isInSearchMode;

        public Term BaseTerm { get; }
        public ReadOnlyObservableCollection<FacetValue> Categories => _categories;
        public bool HaveAnyQuickguides => Categories.Any();
        public Term OtherResultsBaseTerm { get; }
        public bool ShowCategories => _showCategories.Value;
        public bool ShowEmptyText => _showEmptyText.Value;
        public bool IsInSearchMode { get => _isInSearchMode; set => this.RaiseAndSetIfChanged(ref _isInSearchMode, value); }

        public QuickguidesPageViewModel(INavigationService navigationService, ILogger logger, ISearchProvider searchProvider, IGraphicsProvider graphicsProvider)
            : base(navigationService, logger)
        {
            // Matches items that have a non-null quickguide category and are not approval tasks;
            // OtherResultsBaseTerm keeps only the approval-task condition.
            BaseTerm = Term.Match(WellKnownFacetNames.QuickguideCategory, null, FacetQueryTermOperator.NotEqual)
                           .AndMatch(WellKnownFacetNames.IsApprovalTask, false);
            OtherResultsBaseTerm = Term.Match(WellKnownFacetNames.IsApprovalTask, false);

            if (searchProvider is null)
                throw new ArgumentNullException(nameof(searchProvider));
            if (graphicsProvider is null)
                throw new ArgumentNullException(nameof(graphicsProvider));

            // The subject is handed to ConfigureIsLoading before the facet subscription starts, so
            // its completion can end loading; completing it again later has no further effect.
            var isLoading = new Subject<Unit>();
            ConfigureIsLoading(isLoading);
            searchProvider.ConnectFacets()
                          .Filter(f => f.Name == WellKnownFacetNames.QuickguideCategory, true)
                          .OnItemAdded(f =>
                          {
                              // An empty category facet yields nothing from TransformMany, so the
                              // bind callback would never fire; completing here ends loading in
                              // that case.
                              if (f.PotentialValues.Count == 0)
                                  isLoading.OnCompleted();
                          })
                          .RemoveKey()
                          .TransformMany(f => f.PotentialValues)
                          .Sort(Comparer<FacetValue>.Create((vm1, vm2) => StringComparer.CurrentCultureIgnoreCase.Compare(vm1.DisplayValue, vm2.DisplayValue)))
                          .BindAndSubscribe(out _categories, this, change =>
                            {
                                isLoading.OnCompleted();
                                // HaveAnyQuickguides is computed from Categories rather than
                                // stored, so it is raised by hand on each change to let the
                                // WhenAnyValue flags below react.
                                this.RaisePropertyChanged(nameof(HaveAnyQuickguides));
                            });

            // Example: not loading, no categories and not searching gives ShowEmptyText true and
            // ShowCategories false; entering search mode makes both false.
            _showEmptyText = this.WhenAnyValue(vm => vm.IsLoading, vm => vm.HaveAnyQuickguides, vm => vm.IsInSearchMode,
                                               (isLoadingValue, haveAnyDocuments, isInSearchMode) => !isLoadingValue && !haveAnyDocuments && !isInSearchMode)
                                 .ToPropertyWithDisposer(this, nameof(ShowEmptyText));
            _showCategories = this.WhenAnyValue(vm => vm.IsLoading, vm => vm.HaveAnyQuickguides, vm => vm.IsInSearchMode,
                                                (isLoadingValue, haveAnyDocuments, isInSearchMode) => !isLoadingValue && haveAnyDocuments && !isInSearchMode)
                                  .ToPropertyWithDisposer(this, nameof(ShowCategories));
        }
    }
}
