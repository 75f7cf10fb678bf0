/*
 * Hosts an embedded WebView with back, forward and refresh buttons, and passes each navigation to
 * the view model, which returns a URL or null. When that URL is a mailto: or tel: link
 * (case-insensitive), the WebView's own navigation is cancelled and the link is opened with the
 * device launcher instead.
 */
using System;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ILogger = Serilog.ILogger;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class InAppBrowserPage : PageBase<InAppBrowserPageViewModel>
    {
        #region Overrides
        readonly ILogger _logger;

        public InAppBrowserPage()
        {
            _logger = Log.ForContext<DocumentViewer>();

            InitializeComponent();
        }
        #endregion

        #region EventHandlers
        private async void OnBackButtonClicked(object sender, EventArgs e)
        {
            // Button presses do nothing when there is no history entry to move to.
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
        }

        private void OnForwardButtonClicked(object sender, EventArgs e)
        {
            if (webView.CanGoForward)
            {
                webView.GoForward();
            }
        }

        private void OnRefreshButtonClicked(object sender, EventArgs e)
        {
            webView.Reload();
        }

        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the event arguments are
                // handled there. A null result skips all special handling.
                string url = await ViewModel.BrowserNavigationStarted(e).ConfigureAwait(true);

                if (url != null && sender is WebView)
                {
                    //  uri.Launch() doesn't cover mailto: so we need to handle this case separetly
                    if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Cancelling stops the WebView from loading the link itself before the
                        // launcher opens it.
                        e.Cancel = true;

                        //  Open the uri with device default application (mail app, phone app, browser app)
                        Launcher.OpenAsync(url).LogErrorsAndSilence(_logger, "Unable to open URI {Uri}.", url);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, since this is an async void handler.
                _logger.Error(ex, "Exception occurred handling browser navigation.");
            }
        }
        #endregion
    }
}
