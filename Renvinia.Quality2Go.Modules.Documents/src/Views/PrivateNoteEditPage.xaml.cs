/*
 * Code-behind for the private note editor: it hands the back button to the view model's GoBack
 * command, re-sets the editor text on iOS each time the page appears, and switches between
 * side-by-side and stacked layouts when the page size changes.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivateNoteEditPage : PageBase<PrivateNoteEditPageViewModel>
    {
        /// <summary>
        /// Last size handled; starting at zero means the first real allocation always counts as a
        /// change.
        /// </summary>
        private double width = 0;
        private double height = 0;

        public PrivateNoteEditPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.GoBack.Execute(null);
            // Returning true cancels the default back navigation, leaving it to GoBack.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (Device.RuntimePlatform == Device.iOS)
            {
                var text = editor.Text;
                // Changing the text and then restoring it leaves the content unchanged but sets
                // Text twice.
                editor.Text += "\n";
                editor.Text = text;
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Size allocation can repeat with the same size, so orientations are only reset on a
            // real change.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                // For example, 800×400 goes side by side, but 500×300 stays stacked because 500 is
                // not over 590.
                if (width > height && width > 590)
                {
                    outerStack.Orientation = StackOrientation.Horizontal;
                    buttonStack.Orientation = StackOrientation.Vertical;
                }
                else
                {
                    outerStack.Orientation = StackOrientation.Vertical;
                    buttonStack.Orientation = StackOrientation.Horizontal;
                }
            }
        }
    }
}
