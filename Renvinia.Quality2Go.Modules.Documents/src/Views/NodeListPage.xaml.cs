/*
 * Builds the page's XAML content, then gives the view model the NodeList control's Nodes
 * collection as its Children.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class NodeListPage : PageBase<NodeListPageViewModel>
    {
        public NodeListPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the named NodeList element.
            base.ViewModel.Children = NodeList.Nodes;
        }
    }
}
