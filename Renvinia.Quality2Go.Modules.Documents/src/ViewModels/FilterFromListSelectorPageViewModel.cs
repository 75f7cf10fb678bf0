/*
 * Lists the potential values of one search facet as selectable items, narrowed by search text and
 * sorted, and lets the user tick values before committing them. Initialize sets FacetName,
 * Selected and Subtitle from navigation parameters. FacetName drives the pipeline from the search
 * provider into Items, while Selected is copied into a private working collection that every
 * ItemViewModel reads and writes. Apply merges that working copy back into Selected and navigates
 * back; ResetFilter clears only the copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Alias;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class FilterFromListSelectorPageViewModel : ViewModelBase, IInitialize
    {
        private readonly ReadOnlyObservableCollection<ItemViewModel> _items;

        private string _facetName;
        private DataTemplate _itemTemplate;
        private string _searchText;
        private IObservableCollection<FacetValue> _selected;
        private IObservableCollection<FacetValue> _selectedCopy;
        private string _subtitle;

        public FilterFromListSelectorPageViewModel(INavigationService navigationService, ILogger logger, ISearchProvider searchProvider)
            : base(navigationService, logger)
        {
            if (searchProvider == null)
                throw new ArgumentNullException(nameof(searchProvider));

            // The loading scope is ended either by the binding callback or, for a facet with no
            // potential values, by the check below, so an empty facet still stops loading.
            var loading = StartLoading();

            // Each FacetName change re-reads the provider's facets restricted to that name, so
            // Items follows the facet currently being edited.
            this.WhenAnyValue(vm => vm.FacetName)
                .SelectAndSwitch(facetName => searchProvider.ConnectFacets().Filter(f => f.Name == facetName))
                .OnItemAdded(f =>
                {
                    // An empty facet feeds no values to the binding, so loading is ended here.
                    if (!f.PotentialValues.Any())
                        loading.Dispose();
                })
                .SelectMany(f => f.PotentialValues, fv => fv.Value)
                .Filter(SimpleTextSearchFactory.CreateMatcher<FacetValue>(this.WhenAnyValue(vm => vm.SearchText), fv => new[] {fv.DisplayValue, fv.SortingValue}))
                .Transform(facetValue => new ItemViewModel(this, facetValue))
                .DisposeMany()
                .Sort(SortExpressionComparer<ItemViewModel>.Ascending(v => v.SortingValue), SortOptimisations.ComparesImmutableValuesOnly)
                .BindAndSubscribe(ref _items, this, _ => loading.Dispose());

            // Keep copy of facet values collection modifier per scope (= for one run of selector page)
            this.WhenAnyValue(vm => vm.Selected)
                .Subscribe(s => SelectedCopy = new ObservableCollectionExtended<FacetValue>(s ?? Enumerable.Empty<FacetValue>()))
                .DisposeWith(this);

            // Writes back only the differences, compared by Value, so the caller's Selected
            // collection is changed in place rather than replaced. Example: Selected {A,B} and
            // copy {B,C} give added [C] and removed [A], leaving Selected {B,C}.
            Apply = ReactiveCommand.CreateFromTask(() =>
            {
                var added = SelectedCopy.Except(Selected, Comparing<FacetValue>.ByProperty(v => v.Value)).ToList();
                var removed = Selected.Except(SelectedCopy, Comparing<FacetValue>.ByProperty(v => v.Value)).ToList();
                Selected.AddRange(added);
                Selected.RemoveMany(removed);
                return NavigationService.GoBackAsync();
            });

            // Only the working copy is emptied; Selected is untouched until Apply runs, so leaving
            // the page without Apply discards the reset.
            ResetFilter = ReactiveCommand.Create(() =>
            {
                // clear filter parameters
                SelectedCopy.Clear();
            });
        }

        public ICommand Apply { get; }

        public ReadOnlyObservableCollection<ItemViewModel> Items => _items;
        public ICommand ResetFilter { get; }

        public string FacetName
        {
            get => _facetName;
            set => this.RaiseAndSetIfChanged(ref _facetName, value);
        }

        public DataTemplate ItemTemplate
        {
            get => _itemTemplate;
            set => this.RaiseAndSetIfChanged(ref _itemTemplate, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public IObservableCollection<FacetValue> Selected
        {
            get => _selected;
            set => this.RaiseAndSetIfChanged(ref _selected, value);
        }

        public string Subtitle
        {
            get => _subtitle;
            set => this.RaiseAndSetIfChanged(ref _subtitle, value);
        }

        /// <summary>
        /// Items observe this property, so assigning a new copy makes each item recompute its
        /// IsSelected against it.
        /// </summary>
        private IObservableCollection<FacetValue> SelectedCopy
        {
            get => _selectedCopy;
            set => this.RaiseAndSetIfChanged(ref _selectedCopy, value);
        }

        /// <summary>
        /// If no "Selected" parameter is given, the copy starts as an empty collection because of
        /// the null fallback in the constructor.
        /// </summary>
        public void Initialize(INavigationParameters parameters)
        {
            FacetName = parameters.GetValue<string>("FacetName");
            Selected = parameters.GetValue<IObservableCollection<FacetValue>>("Selected");
            Subtitle = parameters.GetValue<string>("Subtitle");
        }

        /// <summary>
        /// Wraps one FacetValue for display. DisposeMany in the owner's pipeline disposes it when
        /// the value leaves the list.
        /// </summary>
        public class ItemViewModel : ReactiveObject, IDisposable
        {
            private readonly ObservableAsPropertyHelper<bool> _isSelected;
            private readonly FilterFromListSelectorPageViewModel _owner;

            private readonly FacetValue _value;

            private readonly CompositeDisposable _disposables = new CompositeDisposable();

            public ItemViewModel(FilterFromListSelectorPageViewModel owner, FacetValue value)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
                _value = value;

                // Prepend yields an initial value, so IsSelected is correct before any collection
                // change; after that it is recomputed on every change to the current copy.
                _isSelected = _owner.WhenAnyValue(vm => vm.SelectedCopy)
                    .SelectMany(s => s.ObserveCollectionChanges().ToUnit().Prepend(Unit.Default)
                        .Select(_ => s.ContainsFacetValue(_value)))
                    .ToProperty(this, nameof(IsSelected)).DisposeWith(_disposables);
            }

            public object ExtraData => _value.ExtraData;

            /// <summary>
            /// Values without their own sorting value sort by their display text.
            /// </summary>
            public string SortingValue => _value.SortingValue ?? Text;

            public string Text => _value.DisplayValue;

            public bool IsSelected
            {
                get => _isSelected.Value;
                // Writes go to the owner's working copy, not to Selected, so ticks only take
                // effect through Apply.
                set
                {
                    var selCopy = _owner.SelectedCopy;
                    if (selCopy == null)
                        return;

                    // The containment check keeps a value from being added twice when it is ticked
                    // again; unticking removes it, and nothing happens while the copy is null.
                    if (value && !selCopy.ContainsFacetValue(_value))
                        selCopy.Add(_value);
                    else if (!value)
                        selCopy.RemoveFacetValue(_value);
                }
            }

            /// <summary>
            /// Ends the IsSelected subscription on the owner's copy.
            /// </summary>
            public void Dispose()
            {
                _disposables.Dispose();
            }
        }
    }
}
