/*
 * Builds a page whose command flips a collection item's IsSynced flag and which scrolls the
 * collection list back to its first item whenever the view model's search text changes. Both are
 * wired up in the constructor once the XAML is loaded.
 */
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using ReactiveUI.XamForms;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectCollectionToSyncPage : Renvinia.Quality2Go.Common.PageBase<SelectCollectionToSyncPageViewModel>
    {
        public ICommand ToggleIsSynced { get; }

        public SelectCollectionToSyncPage()
        {
            // Must run first so that CollectionsView exists before the subscription below scrolls
            // it.
            InitializeComponent();
            
            // The command parameter is the item's own view model, which is changed in place.
            ToggleIsSynced = ReactiveCommand.Create < SelectCollectionToSyncPageViewModel.SyncCollectionViewModel>(
                vm =>
                {
                    vm.IsSynced = !vm.IsSynced;
                });

            // WhenAnyValue also emits the current value on subscribe, so one scroll to the top
            // also happens during construction.
            ViewModel.WhenAnyValue(vm => vm.SearchText)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    CollectionsView
                        .ScrollTo(
                            0,
                            position: ScrollToPosition.Start,
                            animate: true);
                })
                .DisposeWith(ViewModel);
        }
    }
}
