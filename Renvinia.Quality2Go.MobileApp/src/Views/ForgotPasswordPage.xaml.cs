/*
 * Code-behind for the forgot-password page, typed to ForgotPasswordPageViewModel through PageBase.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.ViewModels;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    public partial class ForgotPasswordPage : PageBase<ForgotPasswordPageViewModel>
    {
        /// <summary>
        /// InitializeComponent builds the page from its XAML markup.
        /// </summary>
        public ForgotPasswordPage() => InitializeComponent();
    }
}
