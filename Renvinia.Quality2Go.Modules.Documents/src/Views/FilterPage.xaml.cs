/*
 * Filter page that builds its content on construction, hands back presses to the view model and
 * flips the favorites-only filter on each tap.
 */
using System;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{

    public partial class FilterPage : PageBase<FilterPageViewModel>
    {

        public FilterPage()
        {
            InitializeComponent();
            BuildContent();
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.GoBack.Execute(null);
            // Returning true marks the press as handled, so the platform does not pop the page
            // itself, leaving navigation to GoBack.
            return true;
        }
        private void OnlyFavoritesTapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            ViewModel.OnlyFavorites = !ViewModel.OnlyFavorites;
        }

      
    }
}
