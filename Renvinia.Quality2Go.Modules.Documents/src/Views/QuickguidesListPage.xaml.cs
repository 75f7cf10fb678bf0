/*
 * Code-behind for a compiled XAML page typed to QuickguidesListPageViewModel through PageBase.
 */
using ReactiveUI;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickguidesListPage : PageBase<QuickguidesListPageViewModel>
    {
        public QuickguidesListPage()
        {
            // Builds the page's XAML-defined elements, which exist only after this call.
            InitializeComponent();
        }
    }
}
