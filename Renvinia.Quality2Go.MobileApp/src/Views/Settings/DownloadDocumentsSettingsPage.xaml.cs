/*
 * Code-behind for a settings page that gets its view model type through the generic PageBase base
 * class, with XAML compiled at build time.
 */
namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    using Renvinia.Quality2Go.Common;
    using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadDocumentsSettingsPage : PageBase<DownloadDocumentsSettingsPageViewModel>
    {
        public DownloadDocumentsSettingsPage()
        {
            // Builds the controls declared in the page's XAML, so it must run before any of those
            // controls are used.
            InitializeComponent();
        }
    }
}
