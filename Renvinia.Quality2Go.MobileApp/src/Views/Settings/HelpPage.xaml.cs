/*
 * Code-behind for the help settings page, typed to HelpPageViewModel through the generic PageBase.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels.Settings;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HelpPage : PageBase<HelpPageViewModel>
	{
		public HelpPage ()
		{
			// Builds the page's controls from its compiled XAML; nothing declared there exists
			// before this call.
			InitializeComponent ();
		}
	}
}
