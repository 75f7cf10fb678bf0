/*
 * Drives the documents main page, which shows either synced documents or synced collections, one
 * at a time. A single flag, AreSyncedDocumentsVisible, decides which list is shown, and
 * AreSyncedCollectionsVisible is always its inverse. Reactive properties derive from that flag,
 * from the search text, from the filter builder, from the login status and from an app setting.
 * These derived values give the filter button visibility, the search terms, the empty-list
 * messages and whether the visible list is in search mode. Each derived property is a read-only
 * helper fed by an observable built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using static System.Reactive.Linq.Observable;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class DocumentsMainPageViewModel : ViewModelBase
    {
        private readonly ObservableAsPropertyHelper<Term> _additionalTerm;
        private readonly ObservableAsPropertyHelper<bool> _areSyncedCollectionsVisible;
        private readonly ObservableAsPropertyHelper<string> _emptyCollectionListText;

        private readonly ObservableAsPropertyHelper<string> _emptyDocumentListText;
        private readonly ObservableAsPropertyHelper<Term> _filterBaseTerm;
        private readonly ObservableAsPropertyHelper<bool> _isInSearchMode;
        private readonly ObservableAsPropertyHelper<bool> _showFilterButton;

        private bool _areSyncedDocumentsVisible = true;

        private bool _collectionsIsInSearchMode;

        private bool _documentsIsInSearchMode;

        private string _searchText;

        public DocumentsMainPageViewModel(INavigationService navigationService, ILogger logger, ILocalizer localizer,
            ILoginService loginService, IAppSetupAccessor appSetupAccessor) : base(navigationService, logger)
        {
            if (localizer == null) throw new ArgumentNullException(nameof(localizer));
            if (loginService == null) throw new ArgumentNullException(nameof(loginService));
            if (appSetupAccessor == null) throw new ArgumentNullException(nameof(appSetupAccessor));

            // The filter button needs at least one entry in the EnabledFilters setting, and the
            // documents list must be visible. Both inputs start with a prepended false, so
            // CombineLatest emits false right away instead of waiting for the setting. For
            // example, two enabled filters with documents visible give true. Zero filters, or
            // collections visible, give false.
            _showFilterButton = appSetupAccessor.ConnectProperty<IReadOnlyCollection<string>>("EnabledFilters")
                .Select(l => l.Count > 0).Prepend(false).CombineLatest(this.WhenAnyValue(vm => vm.AreSyncedDocumentsVisible)
                    .Prepend(false),
                    (filteringEnabled, collectionsVisible) => filteringEnabled && collectionsVisible)
                .ToPropertyWithDisposer(this, nameof(ShowFilterButton));

            // Always restricts results to documents. A non-blank search text adds a text match.
            // For example, "pump" gives Type=Document AND Text="pump", while null or "  " gives
            // only Type=Document.
            _filterBaseTerm = this.WhenAnyValue(vm => vm.SearchText)
                .Select(searchText =>
                {
                    var baseTerm = Term.Match(WellKnownFacetNames.Type, ResultType.Document);

                    if (!string.IsNullOrWhiteSpace(searchText))
                        baseTerm = baseTerm.AndMatch(WellKnownFacetNames.Text, searchText);

                    return baseTerm;
                })
                .ToPropertyWithDisposer(this, nameof(FilterBaseTerm));

            // Mirrors the filter builder's current term, so bindings see the term as a property of
            // this view model.
            _additionalTerm = this.WhenAnyValue(vm => vm.FilterBuilder.Term)
                .ToPropertyWithDisposer(this, nameof(AdditionalTerm));

            // Derived by negation rather than stored, so the two visibility flags can never both
            // be true or both false.
            _areSyncedCollectionsVisible = this.WhenAnyValue(vm => vm.AreSyncedDocumentsVisible)
                .Select(v => !v)
                .ToPropertyWithDisposer(this, nameof(AreSyncedCollectionsVisible))
                .DisposeWith(this);

            EmptyDocumentSearchText = localizer["DocumentsMainPage_EmptyDocumentSearchText"];
            EmptyCollectionSearchText = localizer["DocumentsMainPage_EmptyCollectionSearchText"];

            // LoginStatus.None selects the not-logged-in message. Any other status selects the
            // logged-in message.
            _emptyDocumentListText = loginService.ConnectLoginStatus()
                .Select(ls => ls == LoginStatus.None
                    ? localizer["DocumentsMainPage_EmptyDocumentListText_NotLoggedIn"]
                    : localizer["DocumentsMainPage_EmptyDocumentListText_LoggedIn"])
                .ToPropertyWithDisposer(this, nameof(EmptyDocumentListText));

            _emptyCollectionListText = loginService.ConnectLoginStatus()
                .Select(ls => ls == LoginStatus.None
                    ? localizer["DocumentsMainPage_EmptyCollectionListText_NotLoggedIn"]
                    : localizer["DocumentsMainPage_EmptyCollectionListText_LoggedIn"])
                .ToPropertyWithDisposer(this, nameof(EmptyCollectionListText));

            // Search mode counts only for the list that is visible. For example, with collections
            // visible and only DocumentsIsInSearchMode set to true, the result is false. Switching
            // to documents makes it true.
            _isInSearchMode = this.WhenAnyValue(
                    vm => vm.CollectionsIsInSearchMode, vm => vm.DocumentsIsInSearchMode,
                    vm => vm.AreSyncedCollectionsVisible, vm => vm.AreSyncedDocumentsVisible,
                    (collectionsIsInSearchMode, documentsIsInSearchMode, areSyncedCollectionsVisible, areSyncedDocumentsVisible) =>
                        (collectionsIsInSearchMode && areSyncedCollectionsVisible)
                        || (documentsIsInSearchMode && areSyncedDocumentsVisible))
                .ToPropertyWithDisposer(this, nameof(IsInSearchMode));
        }

        public Term AdditionalTerm => _additionalTerm.Value;

        /// <summary>
        /// Excludes approval tasks. OtherResultsBaseTerm below holds the same match.
        /// </summary>
        public Term BaseTerm { get; } = Term.Match(WellKnownFacetNames.IsApprovalTask, false);

        public string EmptyCollectionListText => _emptyCollectionListText.Value;

        public string EmptyCollectionSearchText { get; }

        public string EmptyDocumentListText => _emptyDocumentListText.Value;

        public string EmptyDocumentSearchText { get; }

        public Term FilterBaseTerm => _filterBaseTerm.Value;

        public FilterBuilder FilterBuilder { get; } = new FilterBuilder();

        public bool IsInSearchMode => _isInSearchMode.Value;

        public Term OtherResultsBaseTerm { get; } = Term.Match(WellKnownFacetNames.IsApprovalTask, false);

        public bool ShowFilterButton => _showFilterButton.Value;

        public bool AreSyncedCollectionsVisible
        {
            get => _areSyncedCollectionsVisible.Value;
            // Writes the inverse into the documents flag, which then raises the change for both
            // properties through the derived helper.
            set => AreSyncedDocumentsVisible = !value;
        }

        /// <summary>
        /// Starts as true, so the documents list is shown first.
        /// </summary>
        public bool AreSyncedDocumentsVisible
        {
            get => _areSyncedDocumentsVisible;
            set => this.RaiseAndSetIfChanged(ref _areSyncedDocumentsVisible, value);
        }

        public bool CollectionsIsInSearchMode
        {
            get => _collectionsIsInSearchMode;
            set => this.RaiseAndSetIfChanged(ref _collectionsIsInSearchMode, value);
        }

        public bool DocumentsIsInSearchMode
        {
            get => _documentsIsInSearchMode;
            set => this.RaiseAndSetIfChanged(ref _documentsIsInSearchMode, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }
    }
}
