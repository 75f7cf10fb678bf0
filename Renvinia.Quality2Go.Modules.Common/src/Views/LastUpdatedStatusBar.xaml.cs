/*
 * Code-behind for a status bar view bound to LastUpdatedStatusBarViewModel; it only loads its
 * layout defined in XAML.
 */
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Modules.Common.ViewModels;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Common.Views
{
    public partial class LastUpdatedStatusBar : ContentViewWithViewModel<LastUpdatedStatusBarViewModel>
    {
        public LastUpdatedStatusBar()
        {
            InitializeComponent();
        }
    }
}
