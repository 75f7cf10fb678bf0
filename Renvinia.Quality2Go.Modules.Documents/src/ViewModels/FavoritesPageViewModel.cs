/*
 * Holds the state of a favorites page that switches between synced documents and synced
 * collections, with search text, optional filters and empty-state texts that depend on the login
 * status. The constructor builds each derived property as a reactive pipeline: the filter button
 * from the app setup's enabled filters and the current view, the collection query from the fixed
 * favorites term and the search text, and the empty texts from the login status. The documents
 * flag is the only stored switch, and the collections flag is always its negation.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Navigation;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class FavoritesPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as true, so the documents view shows first and AreSyncedCollectionsVisible reads
        /// false.
        /// </summary>
        private bool _areSyncedDocumentsVisible = true;

        private readonly ObservableAsPropertyHelper<Term> _additionalTerm;
        private readonly ObservableAsPropertyHelper<bool> _areSyncedCollectionsVisible;
        private readonly ObservableAsPropertyHelper<string> _emptyCollectionListText;
        private readonly ObservableAsPropertyHelper<string> _emptyDocumentListText;
        private readonly ObservableAsPropertyHelper<Term> _filterBaseTerm;
        private readonly ObservableAsPropertyHelper<bool> _showFilterButton;

        private string _searchText;

        public Term AdditionalTerm => _additionalTerm.Value;
        /// <summary>
        /// Matches favorites that are not approval tasks; as a get-only property it never changes,
        /// so FilterBaseTerm varies only with SearchText.
        /// </summary>
        public Term BaseTerm { get; }
            = Term.Match(
                field: WellKnownFacetNames.IsFavorite,
                value: true,
                @operator: FacetQueryTermOperator.Equal)
                .AndMatch(
                    facetName: WellKnownFacetNames.IsApprovalTask,
                    value: false);
        public FilterBuilder FilterBuilder { get; } = new FilterBuilder();
        /// <summary>
        /// Matches every node that is not an approval task, with no favorites condition.
        /// </summary>
        public Term OtherResultsBaseTerm { get; }
            = Term.Match(
                field: WellKnownFacetNames.IsApprovalTask,
                value: false);
        public string EmptyCollectionListText => _emptyCollectionListText.Value;
        public string EmptyCollectionSearchText { get; }
        public string EmptyDocumentListText => _emptyDocumentListText.Value;
        public string EmptyDocumentSearchText { get; }
        public Term FilterBaseTerm => _filterBaseTerm.Value;
        public bool ShowFilterButton => _showFilterButton.Value;

        /// <summary>
        /// Both getter and setter go through AreSyncedDocumentsVisible: setting this to true stores
        /// false there, and the pipeline that negates that flag then reports true here.
        /// </summary>
        public bool AreSyncedCollectionsVisible
        {
            get => _areSyncedCollectionsVisible.Value;
            set => AreSyncedDocumentsVisible = !value;
        }

        public bool AreSyncedDocumentsVisible
        {
            get => _areSyncedDocumentsVisible;
            set => this.RaiseAndSetIfChanged(ref _areSyncedDocumentsVisible, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public FavoritesPageViewModel(
            INavigationService navigationService,
            ILogger logger,
            ILocalizer localizer,
            ILoginService loginService,
            IAppSetupAccessor appSetupAccessor)
            : base(navigationService, logger)
        {
            if (localizer is null)
                throw new ArgumentNullException(nameof(localizer));

            if (loginService is null)
                throw new ArgumentNullException(nameof(loginService));

            if (appSetupAccessor is null)
                throw new ArgumentNullException(nameof(appSetupAccessor));

            // Prepend on both inputs lets CombineLatest emit false at once instead of waiting for
            // the setup property to arrive. The result is true only when the enabled filter list
            // has at least one entry and the synced documents flag is true; an empty list gives
            // false.
            _showFilterButton = appSetupAccessor
                .ConnectProperty<IReadOnlyCollection<string>>("EnabledFilters")
                .Select(l => l.Count > 0)
                .Prepend(false)
                .CombineLatest(
                    this
                        .WhenAnyValue(vm => vm.AreSyncedDocumentsVisible)
                        .Prepend(false),
                    (filteringEnabled, collectionsVisible)
                        => filteringEnabled && collectionsVisible)
                .ToPropertyWithDisposer(this, nameof(ShowFilterButton));

            // Each change of SearchText rebuilds a query for collections within BaseTerm. A text
            // match is added only for non-blank text, so null, empty or whitespace-only text
            // leaves just the type and favorites conditions.
            _filterBaseTerm = this
                .WhenAnyValue(
                    vm => vm.BaseTerm,
                    vm => vm.SearchText,
                    (baseTerm, searchText) => (baseTerm, searchText))
                .Select(t =>
                {
                    var (baseTerm, searchText) = t;

                    var term = Term
                        .Match(
                            field: WellKnownFacetNames.Type,
                            value: ResultType.Collection)
                        .And(baseTerm);

                    if (!String.IsNullOrWhiteSpace(searchText))
                    {
                        term = term.AndMatch(
                            facetName: WellKnownFacetNames.Text,
                            value: searchText);
                    }

                    return term;
                })
                .ToPropertyWithDisposer(this, nameof(FilterBaseTerm));

            // Mirrors the term the filter builder holds and updates whenever FilterBuilder.Term
            // raises a change.
            _additionalTerm = this
                .WhenAnyValue(vm => vm.FilterBuilder.Term)
                .ToPropertyWithDisposer(this, nameof(AdditionalTerm));

            _areSyncedCollectionsVisible = this
                .WhenAnyValue(vm => vm.AreSyncedDocumentsVisible)
                .Select(v => !v)
                .ToPropertyWithDisposer(this, nameof(AreSyncedCollectionsVisible))
                .DisposeWith(this);

            // These search texts are looked up once, unlike the list texts below, which follow the
            // login status.
            EmptyDocumentSearchText = localizer[key: "FavoritesPage_EmptyDocumentSearchText"];
            EmptyCollectionSearchText = localizer[key: "FavoritesPage_EmptyCollectionSearchText"];

            // Only LoginStatus.Invalid selects the not-logged-in text; every other status uses the
            // logged-in text.
            _emptyDocumentListText = loginService
                .ConnectLoginStatus()
                .Select(
                    ls => ls == LoginStatus.Invalid
                        ? localizer[key: "FavoritesPage_EmptyDocumentListText_NotLoggedIn"]
                        : localizer[key: "FavoritesPage_EmptyDocumentListText_LoggedIn"])
                .ToPropertyWithDisposer(this, nameof(EmptyDocumentListText));

            // Makes the same choice as the document text, using the collection keys.
            _emptyCollectionListText = loginService
                .ConnectLoginStatus()
                .Select(
                    ls => ls == LoginStatus.Invalid
                        ? localizer[key: "FavoritesPage_EmptyCollectionListText_NotLoggedIn"]
                        : localizer[key: "FavoritesPage_EmptyCollectionListText_LoggedIn"])
                .ToPropertyWithDisposer(this, nameof(EmptyCollectionListText));
        }
    }
}
