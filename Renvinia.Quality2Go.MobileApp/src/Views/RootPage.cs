using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    /// <summary>
    /// The navigation stack under which the main page and the pages opened from its bar live.
    /// </summary>
    public class RootPage : NavigationPage
    {
    }
}
