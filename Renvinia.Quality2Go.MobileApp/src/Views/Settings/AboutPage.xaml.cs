/*
 * Code-behind for a page whose XAML is compiled ahead of time, with the generic PageBase base
 * typed to AboutPageViewModel.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : PageBase<AboutPageViewModel>
    {
        public AboutPage()
        {
            // Builds the controls declared in the page's XAML, so it must run before any code
            // touches them.
            InitializeComponent();
        }
    }
}
