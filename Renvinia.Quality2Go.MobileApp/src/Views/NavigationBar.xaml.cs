using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.MobileApp.ViewModels;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    /// <summary>
    /// The bar above the main tabs: emergencies, open tasks and the way to the profile.
    /// </summary>
    public partial class NavigationBar : ContentViewWithViewModel<NavigationBarViewModel>
    {
        public NavigationBar()
        {
            InitializeComponent();
        }
    }
}
