/*
 * Declares a Xamarin.Forms page whose XAML is compiled at build time, tied to
 * ShiftsAndContactPageViewModel through PageBase's type argument.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShiftsAndContactPage : PageBase<ShiftsAndContactPageViewModel>
    {
        public ShiftsAndContactPage()
        {
            // Creates the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
