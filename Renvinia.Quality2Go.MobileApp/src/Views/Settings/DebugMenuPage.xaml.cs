/*
 * Code-behind for a debug settings page that toggles filter options. Each tap handler flips one
 * boolean on the page's ViewModel, which is inherited from PageBase typed to
 * DebugMenuPageViewModel. No state is kept in this class itself.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DebugMenuPage : PageBase<DebugMenuPageViewModel>
    {
        public DebugMenuPage()
        {
            // Builds the page from its compiled XAML.
            InitializeComponent();
        }

        private void EnableFilteringLabel_TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Each tap negates the current value, so two taps restore the starting state.
            ViewModel.EnableFiltering = !ViewModel.EnableFiltering;
        }

        private void ShowFilterDocumentTypeLabel_TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Same read-negate-write toggle as above, applied to a different view-model flag.
            ViewModel.ShowFilterDocumentType = !ViewModel.ShowFilterDocumentType;
        }

        private void ShowFilterOnlyFavoritesLabel_TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            ViewModel.ShowFilterOnlyFavorites = !ViewModel.ShowFilterOnlyFavorites;
        }

        private void ShowFilterPublishedByOrganizationLabel_TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            ViewModel.ShowFilterPublishedByOrganization = !ViewModel.ShowFilterPublishedByOrganization;
        }

        private void ShowFilterValidForOrganizationLabel_TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // The last toggle follows the same pattern; the handlers do not depend on each other
            // or on call order.
            ViewModel.ShowFilterValidForOrganization = !ViewModel.ShowFilterValidForOrganization;
        }
    }
}
