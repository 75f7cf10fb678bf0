/*
 * Page for PrivateNotesPageViewModel that hands the hardware back button to the view model's
 * GoBack command instead of default navigation.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class PrivateNotesPage : PageBase<PrivateNotesPageViewModel>
    {
        public PrivateNotesPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.GoBack.Execute(null);

            // Returning true marks the press as handled, so the platform does not pop the page
            // itself.
            return true;
        }
    }
}
