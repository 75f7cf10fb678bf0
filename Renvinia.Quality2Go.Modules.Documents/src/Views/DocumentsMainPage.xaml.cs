/*
 * Switches the page between a synced collections panel and a synced documents panel, and sizes the
 * search results header, by reacting to view model properties through ReactiveUI. The constructor
 * subscribes after the XAML is loaded, and each subscription is disposed with the view model. The
 * back button returns from collections to documents instead of leaving the page.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Prism.Mvvm;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentsMainPage : PageBase<DocumentsMainPageViewModel>
    {
        /// <summary>
        /// Stays 0 until the search mode subscription first fires.
        /// </summary>
        public static readonly BindableProperty SearchResultsHeaderHeightProperty = BindableProperty.Create("SearchResultsHeaderHeight", typeof(double), typeof(DocumentsMainPage), 0d, propertyChanging: null, propertyChanged: null);

        public double SearchResultsHeaderHeight
        {
            get => (double) this.GetValue(SearchResultsHeaderHeightProperty);
            set => this.SetValue(SearchResultsHeaderHeightProperty, value);
        }

        public DocumentsMainPage()
        {
            InitializeComponent();

            // Must follow InitializeComponent because the subscription reads named layout
            // elements. In search mode with RowSpacing 10 and a download layout 50 high, the
            // height is 200 - 60 = 140; otherwise it is 200.
            ViewModel.WhenAnyValue(vm => vm.IsInSearchMode)
                     .Subscribe(v => SearchResultsHeaderHeight = 200 - (v ? RootLayout.RowSpacing + DownloadDocumentsLayout.Height : 0))
                .DisposeWith(ViewModel);

            // Repeated pairs are dropped, so the panels are restyled only when a flag changes.
            ViewModel.WhenAnyValue(vm => vm.AreSyncedCollectionsVisible, vm => vm.AreSyncedDocumentsVisible, (areSyncedCollectionsVisible, areSyncedDocumentsVisible) => (areSyncedCollectionsVisible, areSyncedDocumentsVisible))
                     .DistinctUntilChanged()
                     .Subscribe(p => 
                                {
                                    var (showCollections, showDocuments) = p;
                                    // Documents win when both flags are true; when both are false,
                                    // the panels keep their last state.
                                    if (showDocuments)
                                    {
                                        // Both panels stay in the layout; a hidden panel has
                                        // opacity 0 and passes touches through.
                                        SyncedCollections.Opacity = 0;
                                        SyncedCollections.InputTransparent = true;
                                        SyncedDocuments.Opacity = 1;
                                        SyncedDocuments.InputTransparent = false;
                                        return;
                                    }
                                    if (showCollections)
                                    {
                                        SyncedDocuments.Opacity = 0;
                                        SyncedDocuments.InputTransparent = true;
                                        SyncedCollections.Opacity = 1;
                                        SyncedCollections.InputTransparent = false;
                                    }
                                })
                .DisposeWith(ViewModel);
        }

        protected override bool OnBackButtonPressed()
        {
            if (ViewModel?.AreSyncedCollectionsVisible == true)
            {
                // Returning true consumes the press, so the page stays open and shows documents.
                ViewModel.AreSyncedDocumentsVisible = true;
                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
