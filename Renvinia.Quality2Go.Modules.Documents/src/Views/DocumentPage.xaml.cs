/*
 * Compiled-XAML page for the document view model; when the page appears, it notifies its view
 * model before running the base page's appearing logic.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Modules.Documents.Controls;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentPage : PageBase<DocumentPageViewModel>
    {
        public DocumentPage()
        {
            // Builds the controls declared in the page's XAML.
            this.InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // The view model's handler runs before the base page handler.
            base.ViewModel.OnAppearing();
            base.OnAppearing();
        }
    }
}
