/*
 * Keeps a live, title-sorted list of the documents whose emergency category facet is set, and
 * decides whether the page shows that list or an empty-state text. The constructor connects a
 * search, keeps only document references, sorts them and binds them into Documents. Each change
 * set raises HaveAnyDocuments again. The loading state comes from the search's own progress
 * signal, and the two visibility flags combine it with HaveAnyDocuments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Contracts.Documents;
using Prism.Navigation;
using Serilog;
using Collections = System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class EmergenciesPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Filled by BindAndSubscribe through its ref parameter in the constructor, which is why a
        /// readonly field can receive the bound collection.
        /// </summary>
        private readonly Collections.ReadOnlyObservableCollection<IDocumentRef> _documents;
        private readonly ObservableAsPropertyHelper<bool> _showDocuments;
        private readonly ObservableAsPropertyHelper<bool> _showEmptyText;

        public Collections.ReadOnlyObservableCollection<IDocumentRef> Documents => _documents;
        /// <summary>
        /// Computed on each read, so it raises no change notice of its own; the constructor's
        /// onNext raises it after every change set so that the WhenAnyValue pipelines below see new
        /// values.
        /// </summary>
        public bool HaveAnyDocuments => Documents.Any();
        public bool ShowDocuments => _showDocuments.Value;
        public bool ShowEmptyText => _showEmptyText.Value;

        public EmergenciesPageViewModel(
            INavigationService navigationService,
            ILogger logger,
            ISearchProvider searchProvider)
            : base(navigationService, logger)
        {
            if (searchProvider is null)
                throw new ArgumentNullException(nameof(searchProvider));

            // The query matches nodes whose emergency category facet is not null, and the search
            // reports its progress through isSearching, which drives the loading state below.
            searchProvider
                .ConnectSearcher(
                    query: new Query(Term.Match(WellKnownFacetNames.EmergencyCategory, null, FacetQueryTermOperator.NotEqual)),
                    isSearching: out var loadComplete)
                .Filter(node => node is IDocumentRef)
                .Cast<INode, string, IDocumentRef>(node => (IDocumentRef)node)
                .Sort(
                    comparer: Comparer<IDocumentRef>.Create((vm1, vm2) =>
                         StringComparer.CurrentCultureIgnoreCase.Compare(
                            x: vm1.Title,
                            y: vm2.Title)))
                .BindAndSubscribe(
                    readOnlyObservableCollection: ref _documents,
                    viewModel: this,
                    onNext: _ => this.RaisePropertyChanged(nameof(HaveAnyDocuments)));

            // SkipWhile drops the false values that come before the search starts, and the first
            // false after a true marks completion; FirstAsync then ends the sequence. For the
            // inputs false, true, true, false, only the last false is emitted.
            ConfigureIsLoading(
                isLoadingObservable: loadComplete
                    .SkipWhile(v => !v)
                    .Where(v => !v)
                    .FirstAsync());

            // While loading, both flags are false; afterwards exactly one of them is true, so the
            // list and the empty text never show together.
            _showEmptyText = this
                .WhenAnyValue(
                    vm => vm.IsLoading,
                    vm => vm.HaveAnyDocuments,
                    (isLoading, haveAnyDocuments) => !isLoading && !haveAnyDocuments)
                .ToPropertyWithDisposer(this, nameof(ShowEmptyText));

            _showDocuments = this
                .WhenAnyValue(
                    vm => vm.IsLoading,
                    vm => vm.HaveAnyDocuments,
                    (isLoading, haveAnyDocuments) => !isLoading && haveAnyDocuments)
                .ToPropertyWithDisposer(this, nameof(ShowDocuments));
        }
    }
}
