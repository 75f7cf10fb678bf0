using DryIoc;
using Prism.Modularity;
using Renvinia.Quality2Go.MobileApp.Controls;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    /// <summary>
    /// The main tabs, as the app setup lists them, under the navigation bar.
    /// </summary>
    public class MainPage : DynamicTabbedPage<MainPageViewModel>
    {
        public MainPage(ILogger logger, IContainer container, IModuleManager moduleManager) : base(logger, container, moduleManager)
        {
            SetBinding(TabsProperty, new Binding(nameof(MainPageViewModel.Tabs)));
            NavigationPage.SetTitleView(this, new NavigationBar());
        }
    }
}
