/*
 * Drives a filter page that edits a FilterBuilder and an optional base term, both received through
 * navigation parameters. Whenever the builder's uncommitted term or the base term changes, a
 * one-row search runs and its total count feeds the localized commit button label. The builder's
 * facet collections and favorites flag are mirrored into bindable properties and into one flat
 * list of removable filter chips, each tagged with its category and value. The commands revert,
 * commit or reset the builder through Build, and Initialize must run before any builder-driven
 * property gets real values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Documents.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

// ReSharper disable AssignmentIsFullyDiscarded
// ReSharper disable once CheckNamespace
namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class FilterPageViewModel
        : ViewModelBase, IInitialize
    {
        #region Fields

        private readonly ReactiveUI.ObservableAsPropertyHelper<string> _commitButtonText;
        private readonly ReactiveUI.ObservableAsPropertyHelper<DynamicData.Binding.IObservableCollection<Renvinia.Quality2Go.Contracts.Common.Search.FacetValue>> _documentTypes;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _documentTypesCountVisible;
        /// <summary>
        /// Unlike the other fields, this collection belongs to the view model and is filled only by
        /// the subscriptions set up in SetupFilterItemsManagers. Tags take the form
        /// "Category(value)" so each chip can later be found again and removed.
        /// </summary>
        private readonly DynamicData.Binding.ObservableCollectionExtended<Renvinia.Quality2Go.Modules.Documents.ViewModels.FilterPageViewModel.FilterItem> _filterItems;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _onlyFavorites;

        private readonly ReactiveUI.ObservableAsPropertyHelper<DynamicData.Binding.IObservableCollection<Renvinia.Quality2Go.Contracts.Common.Search.FacetValue>>
            _publishedByOrganizations;

        private readonly ReactiveUI.ObservableAsPropertyHelper<int> _searchResultCount;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showCommitView;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showFilterDocumentType;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showFilterOnlyFavorites;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showFilterPublishedByOrganization;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showFilterValidForOrganization;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showPublishedByOrganizationsCount;
        private readonly ReactiveUI.ObservableAsPropertyHelper<bool> _showValidForOrganizationsCount;

        private readonly ReactiveUI.ObservableAsPropertyHelper<DynamicData.Binding.IObservableCollection<Renvinia.Quality2Go.Contracts.Common.Search.FacetValue>>
            _validForOrganizations;

        /// <summary>
        /// Combined with the builder's uncommitted term only for the count query. It is never
        /// written into the builder.
        /// </summary>
        private Renvinia.Quality2Go.Contracts.Common.Search.Term _baseTerm;
        private Renvinia.Quality2Go.Modules.Documents.ViewModels.FilterBuilder _filterBuilder;

        #endregion

        #region P

        public string CommitButtonText => _commitButtonText.Value;
        public ICommand CommitFilter { get; }
        public DynamicData.Binding.IObservableCollection<FacetValue> DocumentTypes => _documentTypes.Value;
        public bool DocumentTypesCountVisible => _documentTypesCountVisible.Value;

        public DynamicData.Binding.IObservableCollection<FilterItem> FilterItems => _filterItems;

        public ICommand GoBack { get; }
        public DynamicData.Binding.IObservableCollection<FacetValue> PublishedByOrganizations => _publishedByOrganizations.Value;
        public ICommand ResetFilter { get; }
        public int SearchResultCount => _searchResultCount.Value;
        public bool ShowCommitView => _showCommitView.Value;
        public bool ShowFilterDocumentType => _showFilterDocumentType.Value;
        public bool ShowFilterOnlyFavorites => _showFilterOnlyFavorites.Value;
        public bool ShowFilterPublishedByOrganization => _showFilterPublishedByOrganization.Value;
        public bool ShowFilterValidForOrganization => _showFilterValidForOrganization.Value;
        public bool ShowPublishedByOrganizationsCount => _showPublishedByOrganizationsCount.Value;
        public bool ShowValidForOrganizationsCount => _showValidForOrganizationsCount.Value;
        public DynamicData.Binding.IObservableCollection<FacetValue> ValidForOrganizations => _validForOrganizations.Value;

        public FilterBuilder FilterBuilder
        {
            get => _filterBuilder;
            set => this.RaiseAndSetIfChanged(ref _filterBuilder, value);
        }

        public Term BaseTerm
        {
            get => _baseTerm;
            set => this.RaiseAndSetIfChanged(ref _baseTerm, value);
        }

        /// <summary>
        /// Holds no state of its own: the getter reads the builder's flag through _onlyFavorites,
        /// and the setter writes it back into the builder. A set made before FilterBuilder is
        /// assigned is dropped by Build.
        /// </summary>
        public bool OnlyFavorites
        {
            get => _onlyFavorites.Value;
            set => Build(fb => fb.OnlyFavorites = value);
        }

        #endregion

        #region Ctor

        public FilterPageViewModel(
          INavigationService navigationService,
          ILogger logger,
          ISearchProvider searchProvider,
          ILocalizer localizer,
          Contracts.Common.IAppSetupAccessor appSetupAccessor,
          IPreferences preferences)
          : base(navigationService, logger)
        {
            // Must exist before SetupFilterItemsManagers subscribes, because those subscriptions
            // add and remove chips in this collection.
            _filterItems = new ObservableCollectionExtended<FilterItem>();

            if (searchProvider == null) throw new ArgumentNullException(nameof(searchProvider));
            if (localizer == null) throw new ArgumentNullException(nameof(localizer));
            if (appSetupAccessor == null) throw new ArgumentNullException(nameof(appSetupAccessor));

            #region Search Data

            // Builds the count query from the two terms: uncommitted U with base null gives U,
            // null with base B gives B, and both give U.And(B). The result items are discarded;
            // with index 0 and page size 1, only the total count is used.
            searchProvider
              .ConnectSearcher(
                this.WhenAnyValue(vm => vm.FilterBuilder.UncommittedTerm, vm => vm.BaseTerm,
                  (term, baseTerm) => (term, baseTerm))
                  .Select(data =>
                  {
                    (Term term, Term baseTerm) = data;

                    if (baseTerm != null)
                    {
                      term = term?.And(baseTerm) ?? baseTerm;
                    }

                    return (new Query(term), index: 0, pageSize: 1);
                  }),
                out _,
                out var searchResultCount
              )
              .Subscribe()
              .DisposeWith(this);

            // Each time the builder hands out a new DocumentTypes instance, this subscribes to
            // that instance's change notifications. Prepend emits the current contents at once. A
            // null collection maps to an empty one, so the flag is then false.
            _documentTypesCountVisible =
              this.WhenAnyValue(vm => vm.FilterBuilder.DocumentTypes)
                .SelectAndSwitch(documentTypes => documentTypes?
                  .ObserveCollectionChanges()
                  .Select(_ => documentTypes)
                  .Prepend(documentTypes) ?? Observable.Return(new ObservableCollectionExtended<FacetValue>())
                )
                .Select(documentTypes => (documentTypes?.Count ?? 0) > 0)
                .ToPropertyWithDisposer(this, nameof(DocumentTypesCountVisible));

            _searchResultCount =
              searchResultCount
                .ToPropertyWithDisposer(this, nameof(SearchResultCount));

            // The count is formatted with "N0" in the current culture, so 1234 becomes "1,234"
            // under an English culture before it is inserted into the localized template.
            _commitButtonText =
              this.WhenAnyValue(vm => vm.SearchResultCount)
                .Select(c => string.Format(localizer["FilterPage_CommitButtonText"], c.ToString("N0")))
                .ToPropertyWithDisposer(this, nameof(CommitButtonText));

            _documentTypes =
              this.WhenAnyValue(vm => vm.FilterBuilder.DocumentTypes)
                .ToPropertyWithDisposer(this, nameof(DocumentTypes));

            _publishedByOrganizations =
              this.WhenAnyValue(vm => vm.FilterBuilder.PublishedByOrganizations)
                .ToPropertyWithDisposer(this, nameof(PublishedByOrganizations));

            // Watches the Count property directly instead of collection-change events. Unlike
            // DocumentTypesCountVisible, no null fallback is given here.
            _showPublishedByOrganizationsCount =
              this.WhenAnyValue(vm => vm.FilterBuilder.PublishedByOrganizations.Count)
                .Select(c => c > 0)
                .ToPropertyWithDisposer(this, nameof(ShowPublishedByOrganizationsCount));

            _validForOrganizations =
              this.WhenAnyValue(vm => vm.FilterBuilder.ValidForOrganizations)
                .ToPropertyWithDisposer(this, nameof(ValidForOrganizations));

            _showValidForOrganizationsCount =
              this.WhenAnyValue(vm => vm.FilterBuilder.ValidForOrganizations.Count)
                .Select(c => c > 0)
                .ToPropertyWithDisposer(this, nameof(ShowValidForOrganizationsCount));

            _onlyFavorites =
              this.WhenAnyValue(vm => vm.FilterBuilder.OnlyFavorites)
                .ToPropertyWithDisposer(this, nameof(OnlyFavorites));

            // The condition reduces to "either term is non-null". For example, a committed term
            // with no pending edit gives true, and both null gives false.
            _showCommitView =
              this.WhenAnyValue(vm => vm.FilterBuilder.Term, vm => vm.FilterBuilder.UncommittedTerm,
                  (term, uncommittedTerm) => (term != null && uncommittedTerm == null) || uncommittedTerm != null
                )
                .ToPropertyWithDisposer(this, nameof(ShowCommitView));

            #endregion

            #region Commands

            // The builder's pending edits are reverted before leaving, so cancelling leaves the
            // committed state as it was. Navigation still happens when FilterBuilder is null.
            GoBack =
              ReactiveCommand.CreateFromTask<INavigationResult?>(() =>
              {
                Build(fb => fb.Revert());
                return NavigationService.GoBackAsync();
              });

            // Commits the pending edits into the builder and then navigates back. The caller sees
            // the new state through the same FilterBuilder instance it passed in.
            CommitFilter =
              ReactiveCommand.CreateFromTask<INavigationResult?>(() =>
              {
                Build(fb => fb.Commit());
                return NavigationService.GoBackAsync();
              });

            // Resets the builder but stays on the page. The count, the chips and the commit view
            // then update through the subscriptions above.
            ResetFilter =
              ReactiveCommand.Create(() =>
              {
                Build(fb => fb.Reset());
              });

            SetupFilterItemsManagers();

            #endregion

            #region AppSetup & Preferences

            // Each section is shown when either the app setup's EnabledFilters list contains the
            // section key or the matching preference is on. CombineLatest emits nothing until both
            // sources have produced a value.
            _showFilterDocumentType =
              appSetupAccessor.ConnectProperty<IReadOnlyCollection<string>>("EnabledFilters")
                .Select(enabledFilters => enabledFilters.Contains("template"))
                .CombineLatest(preferences.ConnectShowFilterDocumentType(), (outer, inner) => outer || inner)
                .ToPropertyWithDisposer(this, nameof(ShowFilterDocumentType));

            _showFilterPublishedByOrganization =
              appSetupAccessor.ConnectProperty<IReadOnlyCollection<string>>("EnabledFilters")
                .Select(enabledFilters => enabledFilters.Contains("publevel"))
                .CombineLatest(preferences.ConnectShowFilterPublishedByOrganization(), (outer, inner) => outer || inner)
                .ToPropertyWithDisposer(this, nameof(ShowFilterPublishedByOrganization));

            _showFilterValidForOrganization =
              appSetupAccessor.ConnectProperty<IReadOnlyCollection<string>>("EnabledFilters")
                .Select(enabledFilters => enabledFilters.Contains("LevelDisplay"))
                .CombineLatest(preferences.ConnectShowFilterValidForOrganization(), (outer, inner) => outer || inner)
                .ToPropertyWithDisposer(this, nameof(ShowFilterValidForOrganization));

            // Unlike the other sections, favorites visibility depends on the preference alone.
            _showFilterOnlyFavorites =
              preferences.ConnectShowFilterOnlyFavorites()
                .ToPropertyWithDisposer(this, nameof(ShowFilterOnlyFavorites));

            #endregion
        }

        #endregion

        #region Methods

        /// <summary>
        /// Assigning these two properties through RaiseAndSetIfChanged fires every WhenAnyValue
        /// chain built in the constructor. That starts the count query and builds the chips for the
        /// current builder state.
        /// </summary>
        public void Initialize(INavigationParameters parameters)
        {
            FilterBuilder = parameters.GetValue<FilterBuilder>("FilterBuilder");
            BaseTerm = parameters.GetValue<Term>("BaseTerm");
        }

        /// <summary>
        /// Central null guard: every write to the builder goes through here, so commands and
        /// setters do nothing to the builder until Initialize has supplied one.
        /// </summary>
        private void Build(Action<FilterBuilder> setter)
        {
            if (FilterBuilder is { } fb)
              setter?.Invoke(fb);
        }

        private void SetupFilterItemsManagers()
        {
            // A single chip instance is reused, and the Contains check stops a repeated true from
            // adding it twice. Its Clear command sets OnlyFavorites to false, which writes to the
            // builder; the builder then emits false and the chip is removed.
            void SetupOnlyFavorites()
            {
                var filterItemOnlyFavorites =
                  new FilterItem(nameof(OnlyFavorites), "only favorites",
                    ReactiveCommand.Create<bool>(() => OnlyFavorites = false)
                  );

                this.WhenAnyValue(vm => vm.FilterBuilder.OnlyFavorites)
                  .Subscribe(onlyFavorites =>
                  {
                    if (onlyFavorites && !_filterItems.Contains(filterItemOnlyFavorites))
                    {
                      _filterItems.Add(filterItemOnlyFavorites);
                    }
                    else if (!onlyFavorites)
                    {
                      _filterItems.Remove(filterItemOnlyFavorites);
                    }
                  })
                  .DisposeWith(this);
            }

            void SetupDocumentTypes()
            {
              // On every new DocumentTypes instance, existing chips with the "DocumentType("
              // prefix are dropped first. Then the new collection's change set is observed, and
              // its initial items arrive as additions, so chips are rebuilt for values already
              // selected. A value "A" yields the tag "DocumentType(A)".
              this.WhenAnyValue(vm => vm.FilterBuilder.DocumentTypes)
                  .Do(_ => _filterItems.RemoveWhere(fi => fi.Tag?.StartsWith("DocumentType(") == true))
                  .SelectMany(documentTypes =>
                    documentTypes.ToObservableChangeSet<IObservableCollection<FacetValue>, FacetValue>()
                      .OnItemAdded(v => _filterItems.Add(new FilterItem($"DocumentType({v.Value})", v.DisplayValue, ReactiveCommand.Create(() =>
                      {
                        // Clearing a chip removes the value from the collection instead of
                        // touching _filterItems. The resulting removal event then deletes the chip
                        // below.
                        documentTypes.RemoveFacetValue(v);
                      }))))
                      .OnItemRemoved(v =>
                      {
                        // ToArray materializes the matches before RemoveMany, so _filterItems is
                        // not modified while it is being enumerated. Every chip with the tag is
                        // removed, including duplicates.
                        _filterItems.RemoveMany(_filterItems
                          .Where(i => i.Tag == $"DocumentType({v.Value})")
                          .ToArray()
                        );
                      })
                  )
                  .Subscribe()
                  .DisposeWith(this);
            }

            void SetupPublishedByOrganizations()
            {
              // Same pattern as document types, with the "PublishedByOrganization(" prefix. The
              // chip's Clear command removes the value from this collection instance, and the
              // removal event removes the chip.
              this.WhenAnyValue(vm => vm.FilterBuilder.PublishedByOrganizations)
                  .Do(_ => _filterItems.RemoveWhere(fi => fi.Tag?.StartsWith("PublishedByOrganization(") == true))
                  .SelectMany(publishedByOrganizations => publishedByOrganizations
                      .ToObservableChangeSet<IObservableCollection<FacetValue>, FacetValue>()
                      .OnItemAdded(v => _filterItems.Add(new FilterItem($"PublishedByOrganization({v.Value})", v.DisplayValue,
                        ReactiveCommand.Create(() =>
                        {
                          publishedByOrganizations.RemoveFacetValue(v);
                        }))))
                      .OnItemRemoved(v =>
                      {
                        _filterItems.RemoveMany(_filterItems
                          .Where(i => i.Tag == $"PublishedByOrganization({v.Value})")
                          .ToArray()
                        );
                      })

                  )
                  .Subscribe()
                  .DisposeWith(this);
            }


            void SetupValidForOrganizations()
            {
              // Same pattern again for valid-for organizations. The tag prefix must match the
              // StartsWith filter and the removal lookup exactly, or stale chips would survive a
              // collection swap.
              this.WhenAnyValue(vm => vm.FilterBuilder.ValidForOrganizations)
                  .Do(_ => _filterItems.RemoveWhere(fi => fi.Tag?.StartsWith("ValidForOrganization(") == true))
                  .SelectMany(validForOrganizations => validForOrganizations
                      .ToObservableChangeSet<IObservableCollection<FacetValue>, FacetValue>()
                      .OnItemAdded(v => _filterItems.Add(new FilterItem($"ValidForOrganization({v.Value})", v.DisplayValue,
                        ReactiveCommand.Create(() =>
                        {
                          validForOrganizations.RemoveFacetValue(v);
                        }))))
                      .OnItemRemoved(v =>
                      {
                        _filterItems.RemoveMany(_filterItems
                          .Where(i => i.Tag == $"ValidForOrganization({v.Value})")
                          .ToArray()
                        );
                      })
                  )
                  .Subscribe()
                  .DisposeWith(this);
            }

            // Each call subscribes immediately, so chips for state already present appear in this
            // order: favorites, document types, published-by organizations, then valid-for
            // organizations.
            SetupOnlyFavorites();
            SetupDocumentTypes();
            SetupPublishedByOrganizations();
            SetupValidForOrganizations();
        }

        #endregion

        #region Types

        /// <summary>
        /// One removable chip in FilterItems. Tag identifies the category and value so
        /// subscriptions can locate the chip, Text is the facet's display value (or a fixed label
        /// for favorites), and Clear undoes that single filter in the builder.
        /// </summary>
        public class FilterItem
        {
            #region P

            public ICommand Clear { get; }
            public string Tag { get; }
            public string Text { get; }

            #endregion

            #region Ctor

            public FilterItem(string tag, string text, ICommand clear)
            {
              Tag = tag;
              Text = text;
              Clear = clear;
            }

            #endregion
        }


        #endregion
    }
}
