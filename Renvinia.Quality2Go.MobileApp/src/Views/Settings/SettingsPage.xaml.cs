/*
 * Code-behind for the settings page, whose base PageBase takes SettingsPageViewModel as its type
 * argument.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : PageBase<SettingsPageViewModel>
    {
        public SettingsPage()
        {
            // Builds the page from its build-time-compiled XAML; named elements are unset until
            // this runs.
            InitializeComponent();
        }
    }
}
