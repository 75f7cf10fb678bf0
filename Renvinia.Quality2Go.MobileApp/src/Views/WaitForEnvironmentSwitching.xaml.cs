/*
 * Code-behind for a compiled XAML page whose base class binds it to
 * WaitForEnvironmentSwitchingViewModel.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitForEnvironmentSwitching: PageBase<WaitForEnvironmentSwitchingViewModel>
    {
        public WaitForEnvironmentSwitching()
        {
            // Builds the page's elements from its compiled XAML markup.
            InitializeComponent();
        }
    }
}
