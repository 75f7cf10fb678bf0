/*
 * Code-behind for the sync progress indicator view; it only loads its XAML-defined components.
 */
using Renvinia.Quality2Go.Modules.Common.ViewModels;
using Prism.Navigation;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common.Views;

public partial class SyncProgressIndicator
{
    public SyncProgressIndicator()
    {
        InitializeComponent();
    }
}
