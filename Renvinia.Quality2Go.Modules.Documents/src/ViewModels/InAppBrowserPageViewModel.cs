/*
 * Backs an in-app browser page. Initialize copies an optional "Url" navigation parameter into Url,
 * which raises change notifications for the bound view, and GoBack pops the page through the
 * navigation service. BrowserNavigationStarted turns the URL of a navigating event into its
 * absolute form.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Renvinia.Quality2Go.Common;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class InAppBrowserPageViewModel : ViewModelBase, IInitialize
  {
    private string _url;
    public string Url
    {
      get => _url;
      set => this.RaiseAndSetIfChanged(ref _url, value);
    }

    public ICommand GoBack { get; }

    public InAppBrowserPageViewModel(INavigationService navigationService, ILogger logger)
            : base(navigationService, logger)
    {
      GoBack = ReactiveCommand.CreateFromTask(() => NavigationService.GoBackAsync());
    }

    public void Initialize(INavigationParameters parameters)
    {
      // A missing "Url" parameter leaves the current Url unchanged.
      if (parameters.TryGetValue("Url", out string data))
      {
        Url = data;
      }
    }

    public async Task<string> BrowserNavigationStarted(WebNavigatingEventArgs args)
    {
      // A URL that cannot be parsed gives null instead of an exception.
      if (!Uri.TryCreate(args.Url, UriKind.RelativeOrAbsolute, out Uri uri))
      {
        return null;
      }

      return uri.AbsoluteUri;
    }
  }
}
