/*
 * Builds a selectable list of document types from the search provider's facets. Each value of the
 * document-type facet becomes a child view model with a colour taken from its graphics template.
 * The child's IsSelected state comes from the shared SelectedDocumentTypes collection.
 * SelectedDocumentTypes must be assigned from outside before selection does anything. Toggling a
 * child adds its facet value to that collection or removes it, and every child watching the
 * collection then updates its own state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using DynamicData;
using static DynamicData.ObservableCacheEx;
using Xamarin.Forms;
using static DynamicData.Binding.ObservableCollectionEx;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class DocumentTypeFilterSelectorViewModel : ViewModelBase
    {
        private readonly ReadOnlyObservableCollection<DocumentTypeViewModel> _documentTypes;
        /// <summary>
        /// Shared selection set that all child view models read and write. While it is null,
        /// setting IsSelected on a child has no effect and children keep their last reported state.
        /// </summary>
        private DynamicData.Binding.IObservableCollection<FacetValue> _selectedDocumentTypes;

        public DocumentTypeFilterSelectorViewModel(INavigationService navigationService,
            ILogger logger, ISearchProvider searchProvider, IGraphicsProvider graphicsProvider) : base(navigationService,
            logger)
        {
            if (searchProvider == null) throw new ArgumentNullException(nameof(searchProvider));

            if (graphicsProvider == null) throw new ArgumentNullException(nameof(graphicsProvider));

            // Only the facet named DocumentType passes the filter. Its PotentialValues are
            // flattened into one item per value, keyed by the value's Value. Two potential values
            // with the same Value therefore map to a single key.
            searchProvider.ConnectFacets()
                .Filter(f => f.Name == WellKnownFacetNames.DocumentType)
                .TransformMany(f => f.PotentialValues, v => v.Value)
                .TransformAsync(async facetValue =>
                {
                    // Each value needs its template only to pick a colour, so the child view model
                    // is created once this lookup finishes.
                    var template = await graphicsProvider.GetTemplateAsync(facetValue.Value).ConfigureAwait(false);

                    // A blank or whitespace colour tag falls back to black. Any other tag is
                    // parsed as a hex colour string.
                    var color = string.IsNullOrWhiteSpace(template.ColorCodeTag)
                        ? Color.Black
                        : Color.FromHex(template.ColorCodeTag);

                    // The parent is passed so the child can reach SelectedDocumentTypes.
                    return new DocumentTypeViewModel(this, facetValue, color);
                })
                .DisposeMany()
                .BindAndSubscribe(ref _documentTypes, this);
        }

        public ReadOnlyObservableCollection<DocumentTypeViewModel> DocumentTypes => _documentTypes;

        public DynamicData.Binding.IObservableCollection<FacetValue> SelectedDocumentTypes
        {
            get => _selectedDocumentTypes;
            set => this.RaiseAndSetIfChanged(ref _selectedDocumentTypes, value);
        }

        /// <summary>
        /// One selectable row. Dispose must be called to release its subscription to the owner's
        /// selection.
        /// </summary>
        public class DocumentTypeViewModel : ReactiveObject, IDisposable
        {
            private readonly CompositeDisposable _disposables = new CompositeDisposable();

            private readonly ObservableAsPropertyHelper<bool> _isSelected;
            private readonly DocumentTypeFilterSelectorViewModel _owner;
            private readonly FacetValue _value;

            public DocumentTypeViewModel(DocumentTypeFilterSelectorViewModel owner, FacetValue value, Color color)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));

                _value = value;
                Color = color;

                // Until SelectedDocumentTypes is non-null, IsSelected reads as false, the default
                // of the helper. Prepend makes the current membership emit at once for each new
                // collection, and every later add, remove or reset re-checks whether it contains
                // this value.
                _isSelected = _owner.WhenAnyValue(vm => vm.SelectedDocumentTypes)
                    .Where(s => s != null)
                    .SelectMany(s =>
                        s.ObserveCollectionChanges()
                            .ToUnit()
                            .Prepend(Unit.Default)
                            .Select(_ => s.Contains(_value)))
                    .ToProperty(this, vm => vm.IsSelected)
                    .DisposeWith(_disposables);
            }

            public Color Color { get; }

            public bool IsSelected
            {
                get => _isSelected.Value;
                // The getter never changes here. The new state arrives through the
                // collection-change subscription above once Add or Remove has run.
                set
                {
                    var selected = _owner.SelectedDocumentTypes;
                    // The else pairs with the inner if. With value true and the item already
                    // present, neither branch runs, so no duplicate is added. With value false,
                    // Remove is called whether or not the item is present.
                    if (selected != null)
                        if (value && !selected.ContainsFacetValue(_value))
                            selected.Add(_value);
                        else if (!value) selected.Remove(_value);
                }
            }

            public string Text => _value.DisplayValue;

            public void Dispose()
            {
                _disposables.Dispose();
            }
        }
    }
}
