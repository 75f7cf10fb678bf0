/*
 * Lets the user pick document types to filter by. It exposes the chosen facet values as a bindable
 * collection, forwards each new collection to its view model, and flips an item's selection when
 * that item is tapped.
 */
using System;
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class DocumentTypeFilterSelector : ContentViewWithViewModel<DocumentTypeFilterSelectorViewModel>
    {
        /// <summary>
        /// Defaults to two-way binding, so a new collection assigned here also flows back to the
        /// bound source.
        /// </summary>
        public static readonly BindableProperty SelectedDocumentTypesProperty =
            BindableProperty.Create(nameof(SelectedDocumentTypes),
                typeof(DynamicData.Binding.IObservableCollection<FacetValue>), typeof(DocumentTypeFilterSelector),
                default(DynamicData.Binding.IObservableCollection<FacetValue>), BindingMode.TwoWay);

        public DynamicData.Binding.IObservableCollection<FacetValue>? SelectedDocumentTypes
        {
            get => (DynamicData.Binding.IObservableCollection<FacetValue>?)GetValue(SelectedDocumentTypesProperty);
            set => SetValue(SelectedDocumentTypesProperty, value);
        }

        public DocumentTypeFilterSelector()
        {
            InitializeComponent();

            // WhenAnyValue emits the current value first and then each change, so the view model
            // gets the initial collection as well.
            this.WhenAnyValue(vm => vm.SelectedDocumentTypes)
                .Subscribe(v => ViewModel.SelectedDocumentTypes = v);
        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Taps on elements not bound to a document-type item are ignored.
            if (sender is VisualElement ve
            && ve.BindingContext is DocumentTypeFilterSelectorViewModel.DocumentTypeViewModel vm)
            {
                vm.IsSelected = !vm.IsSelected;
            }
        }
    }
}
