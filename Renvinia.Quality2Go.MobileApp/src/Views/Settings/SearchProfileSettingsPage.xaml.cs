/*
 * Code-behind for a settings page whose base class is typed by its view model; it only loads the
 * page's XAML.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    public partial class SearchProfileSettingsPage : PageBase<SearchProfileSettingsPageViewModel>
    {
        public SearchProfileSettingsPage ()
        {
            // Builds the controls declared in the XAML.
            InitializeComponent ();
        }
    }
}
