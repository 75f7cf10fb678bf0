/*
 * Switches a favorites page between two overlaid views, synced collections and synced documents,
 * by toggling opacity and input transparency rather than removing either. The constructor watches
 * the view model's two visibility flags and calls UpdateView on each change. The back button moves
 * from collections to documents by setting the documents flag, which reaches the view through that
 * same subscription.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Renvinia.Quality2Go.Modules.Documents.Views;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FavoritesPage : PageBase<FavoritesPageViewModel> {

        public FavoritesPage() {
            InitializeComponent();

            // DistinctUntilChanged drops repeated flag pairs, so UpdateView runs only when either
            // flag actually changes. The subscription is disposed together with the view model.
            this
                .ViewModel
                .WhenAnyValue(
                    vm => vm.AreSyncedCollectionsVisible,
                    vm => vm.AreSyncedDocumentsVisible,
                    (areSyncedCollectionsVisible, areSyncedDocumentsVisible) => (areSyncedCollectionsVisible, areSyncedDocumentsVisible)
                    )
                .DistinctUntilChanged()
                .Subscribe(
                    UpdateView
                    )
                .DisposeWith(this.ViewModel);
        }

        private void UpdateView((bool areSyncedCollectionsVisible, bool areSyncedDocumentsVisible) visibility) {
            // The documents flag wins when both are set, so (true, true) shows documents. When
            // both are false, neither branch runs and the previous layout stays.
            if (visibility.areSyncedDocumentsVisible) {
                SyncedCollections.Opacity = 0d;
                SyncedCollections.InputTransparent = true;
                SyncedDocuments.Opacity = 1d;
                SyncedDocuments.InputTransparent = false;

                return;
            }

            if (visibility.areSyncedCollectionsVisible) {
                SyncedDocuments.Opacity = 0d;
                SyncedDocuments.InputTransparent = true;
                SyncedCollections.Opacity = 1d;
                SyncedCollections.InputTransparent = false;
            }
        }

        protected override bool OnBackButtonPressed() {
            var vm = this.ViewModel;

            // Returning true consumes the back press, so the page stays open and only switches
            // back to documents.
            if (vm != null && vm.AreSyncedCollectionsVisible) {
                vm.AreSyncedDocumentsVisible = true;

                return true;
            }

            return base.OnBackButtonPressed();
        }
    }
}
