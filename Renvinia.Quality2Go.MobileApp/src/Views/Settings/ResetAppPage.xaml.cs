/*
 * Counts taps reaching the tap handler and sets the view model's ShowDebugMenu flag once ten have
 * accumulated.
 */
using System;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    public partial class ResetAppPage
        : PageBase<ResetAppPageViewModel>
    {
        /// <summary>
        /// Never reset, so the count persists for this page instance.
        /// </summary>
        private int _showDebugMenuTaps;

        public ResetAppPage()
        {
            InitializeComponent();
        }

        private void VersionTapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            _showDebugMenuTaps++;

            // From the tenth tap onward, each further tap sets the flag again.
            if (_showDebugMenuTaps >= 10)
            {
                ViewModel.ShowDebugMenu = true;
            }
        }
    }
}
