/*
 * Keeps the page's bindable CollectionViewHeaderHeight in step with the view model's Parent: the
 * constructor subscribes to Parent and sets 80 when it is null, or 105 otherwise.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class SelectOrganizationsToSyncPage
    {
        private const double WithoutParentHeaderHeight = 80;
        private const double WithParentHeaderHeight = 105;

        /// <summary>
        /// Defaults to the no-parent height, so bindings read 80 before the first Parent value
        /// arrives.
        /// </summary>
        public static readonly BindableProperty CollectionViewHeaderHeightProperty =
            BindableProperty.Create(nameof(CollectionViewHeaderHeight), typeof(double), typeof(SelectOrganizationsToSyncPage), WithoutParentHeaderHeight);

        public double CollectionViewHeaderHeight
        {
            get => (double)GetValue(CollectionViewHeaderHeightProperty);
            set => SetValue(CollectionViewHeaderHeightProperty, value);
        }

        public SelectOrganizationsToSyncPage()
        {
            InitializeComponent();

            // WhenAnyValue emits the current Parent at once and then again on each change; the
            // subscription is passed to DisposeWith with the view model.
            ViewModel.WhenAnyValue(vm => vm.Parent)
                .Subscribe(p => CollectionViewHeaderHeight = p is null ? WithoutParentHeaderHeight : WithParentHeaderHeight)
                .DisposeWith(ViewModel);
        }
    }
}
