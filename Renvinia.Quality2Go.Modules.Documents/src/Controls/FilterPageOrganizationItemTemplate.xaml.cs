namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Organization item that is presented in the filter
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPageOrganizationItemTemplate : ContentView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FilterPageOrganizationItemTemplate" /> class.
        /// </summary>
        public FilterPageOrganizationItemTemplate()
        {
            // Builds the compiled XAML layout; the bound item needs Text and
            // ExtraData.ParentsString for both labels to show anything.
            this.InitializeComponent();
        }
    }
}
