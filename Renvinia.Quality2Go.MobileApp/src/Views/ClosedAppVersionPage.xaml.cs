using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    /// <summary>
    /// Shown when the app setup no longer lists this app version as valid.
    /// </summary>
    public partial class ClosedAppVersionPage : PageBase<ClosedAppVersionPageViewModel>
    {
        public ClosedAppVersionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// There is no page to go back to: the app stays closed.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
