/*
 * Builds the HTML shown in a web view for one document and decides what happens when a link inside
 * it is tapped. The constructor starts loading the document base URL and fills colour tokens in
 * the bundled stylesheet from application resources. It then sets up a reactive pipeline: when
 * DocumentId, BaseUrl, InjectTitleAndPublisher or ExpandAll changes, and both an id and a base URL
 * are present, it connects to the document, renders either a status page or the full page with
 * styles and script, and publishes the result on the main thread as HtmlSource. The view calls
 * BrowserNavigationStarted for each navigation; it lets some navigations through, cancels the rest
 * and returns an anchor fragment, opens another document or hands the link to the device browser.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class DocumentViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Captures the text between square brackets lazily, so "[Primary] [Accent]" yields two
        /// separate tokens instead of one spanning both.
        /// </summary>
        private static readonly Regex _regexColorReplacer  = new Regex(@"\[(?<key>.*?)\]", RegexOptions.Compiled);
        private readonly ObservableAsPropertyHelper<WebViewSource> _htmlSource;
        private readonly IUrlProvider _urlProvider;
        private readonly ILoginService _loginService;
        /// <summary>
        /// Stays null until the URL provider task completes; the HTML pipeline filters on it, so
        /// nothing renders before then.
        /// </summary>
        private Uri _baseUrl;
        private string _documentId;
        private bool _injectTitleAndPublisher;
        private bool _expandAll;

        public DocumentViewerViewModel(INavigationService navigationService, ILogger logger, IDocumentProvider documentProvider, IUrlProvider urlProvider, ILocalizer localizer, ILoginService loginService) 
            : base(navigationService, logger)
        {
            if (documentProvider == null)
            {
                throw new ArgumentNullException(nameof(documentProvider));
            }

            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            if (localizer == null)
            {
                throw new ArgumentNullException(nameof(localizer));
            }

            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));

            // Not awaited: the result arrives later through the BaseUrl setter, whose change
            // notification starts the pipeline; a failure is only logged, leaving BaseUrl null and
            // the page on its loading text.
            urlProvider
                .GetAsync(BaseEndpoint.Document)
                .ContinueWith(t => BaseUrl = t.Result)
                .LogErrorsAndSilence(Logger, "Error getting base URL.");

            var styles = Properties.Resources.Styles;
            // Each [key] naming a Color in application resources becomes its hex value; unknown
            // keys are returned as the same bracketed text, so later Replace calls such as the one
            // for [DocumentContentOverflow] can still find them.
            styles = _regexColorReplacer.Replace(styles, match =>
            {
                var colorToken = match.Groups[1].Value;
                if (Xamarin.Forms.Application.Current.Resources.TryGetValue(colorToken, out var value) && value is Xamarin.Forms.Color color)
                {
                    // ToHex gives #AARRGGBB; removing "#FF" turns an opaque #FF336699 into
                    // #336699, while translucent colours keep all eight digits.
                    return color.ToHex().Replace("#FF", "#");
                }

                logger.Debug("Color with the key '{Color:l}' not found in application resources", colorToken);
                return $"[{colorToken}]";
            });

            // InjectTitleAndPublisher and ExpandAll are dropped from the tuple but still watched,
            // so changing either one re-renders the page.
            _htmlSource = this.WhenAnyValue(vm => vm.DocumentId, vm => vm.BaseUrl, vm => vm.InjectTitleAndPublisher, vm => vm.ExpandAll, (documentId, baseUrl, _, _) => (documentId, baseUrl))
                .Where(v => !string.IsNullOrWhiteSpace(v.documentId) && v.baseUrl != null)
                .SelectAndSwitch(v => documentProvider.ConnectToDocument(v.documentId, true).Select(d => (d, v.baseUrl)))
                .SelectMany(async v =>
                {
                    var (document, baseUrl) = v;
                    string html;
                    switch (document)
                    {
                        case DocumentNotFound documentNotFound:
                            html = PageViewErrorHtml(localizer["DocumentPage_DocumentNotFound"], false);
                            break;
                        case SynchronizationInProgress synchronizationInProgress:
                            html = PageViewErrorHtml(localizer["DocumentPage_SynchronizationInProgress"], true);
                            break;
                        case DocumentFound documentFound:
                            var documentContent = documentFound.Document;
                            var content = await documentContent.GetHtmlContentAsync().ConfigureAwait(false);
                            string documentStyles;
                            // Content with collapsible items gets overflow hidden, other content
                            // gets auto; the check is case-insensitive and scans the whole HTML.
                            if (content.IndexOf("collapsible-item", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                documentStyles = styles.Replace("[DocumentContentOverflow]", "hidden");
                            }
                            else
                            {
                                documentStyles = styles.Replace("[DocumentContentOverflow]", "auto");
                            }

                            // The base element makes relative links and images in the content
                            // resolve against the document server URL.
                            var header = $@"
<html>
<head>
    <meta name=""viewport"" content=""width=device-width,user-scalable=yes"" />
    <base href=""{baseUrl}"">
    <style>{documentStyles}</style>
</head>
<body>";
                            // Read when the page is rendered, after the content await; title and
                            // publisher are inserted into the markup as they are.
                            if (InjectTitleAndPublisher)
                            {
                                header += $@"
<div class=""document-info"">
		<h1>{documentContent.Title}</h1>
		<p>{localizer["DocumentPage_Publisher"]}: {documentContent.Publisher}</p>
	</div>
";
                            }

                            // Emitted as a global variable ahead of the bundled JavaScript in the
                            // same script element, so it is already defined when that code runs.
                            var expandAllArg = _expandAll ? "true" : "false";

                            html = header + $@"
	<div class=""document-content"">
{content}
    </div>
"
                                    + $"\n    <script type=\"text/javascript\">\nvar expandAll = {expandAllArg};\n{Properties.Resources.JavaScript}\n    </script>\n</body>\n</html>";

                            break;
                        // Any other result type is logged and thrown, which fails this render.
                        default:
                            logger.Error("Unknown document option encountered");
                            throw new Exception("");
                    }

                    return html;
                })
                .Select(html => (WebViewSource)new HtmlWebViewSource{Html = html})
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToPropertyWithDisposer(this, nameof(HtmlSource), new HtmlWebViewSource {Html = "<html><body>Loading...</body></html>"}, false);

            // The loading flag turns on when DocumentId changes and off when HtmlSource updates;
            // the 50 ms throttle passes only the last value of a burst, so a change quickly
            // followed by a render ends on false.
            ConfigureIsLoading(
                this.WhenAnyValue(vm => vm.DocumentId).Select(_ => true)
                    .Merge(this.WhenAnyValue(vm => vm.HtmlSource).Select(_ => false))
                    .Throttle(TimeSpan.FromMilliseconds(50)), true);
        }

        public string DocumentId
        {
            get => _documentId;
            set => this.RaiseAndSetIfChanged(ref _documentId, value);
        }

        public bool ExpandAll
        {
            get => _expandAll;
            set => this.RaiseAndSetIfChanged(ref _expandAll, value);
        }

        /// <summary>
        /// Returns the "Loading..." placeholder until the first rendered page arrives.
        /// </summary>
        public WebViewSource HtmlSource => _htmlSource.Value;

        public bool InjectTitleAndPublisher
        {
            get => _injectTitleAndPublisher;
            set => this.RaiseAndSetIfChanged(ref _injectTitleAndPublisher, value);
        }

        public Action<string> LaunchInAppBrowser { get; set; }
        public Action<string> NavigateToNewDocument { get; set; }

        private Uri BaseUrl
        {
            get => _baseUrl;
            set => this.RaiseAndSetIfChanged(ref _baseUrl, value);
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Xamarin.")]
        public async Task<string> BrowserNavigationStarted(WebNavigatingEventArgs args)
        {
            const bool openDeviceBrowser = true;

            // Returning null without setting Cancel lets the web view carry on with the navigation
            // itself.
            if (!Uri.TryCreate(args.Url, UriKind.RelativeOrAbsolute, out var url))
            {
                return null;
            }

            if (url.Scheme == "javascript")
            {
                return null;
            }

            if (IsInternalIoSNavigationEvent(url))
            {
                return null;
            }

            // Every navigation that gets past this point is cancelled in the web view and handled
            // here instead.
            args.Cancel = true;

            // The fragment, e.g. "#top", is returned to the caller for in-page handling, and
            // nothing else is opened.
            if (IsAnchorLink(url, BaseUrl))
            {
                return url.Fragment;
            }

            // Open new document on the form. /Document/documentId?opendocument&ref=internalVIP&...
            var matchDocument = new Regex("/(?<documentId>[\\w\\d]*?)\\?opendocument.*?&ref=internalVIP", RegexOptions.IgnoreCase)
                .Match(url.PathAndQuery);

            // For example, the path "/Document/ABC123?opendocument&ref=internalVIP" yields the id
            // "ABC123", which is passed to NavigateToNewDocument.
            if (matchDocument.Success)
            {
                var documentId = matchDocument.Groups["documentId"].Value;
                NavigateToNewDocument?.Invoke(documentId);
                return null;
            }

            // Upper-casing the path makes the $FILE and /VUPLOAD/ checks case-insensitive.
            var absolutePathUpper = url.AbsolutePath.ToUpper();

            if (absolutePathUpper.IndexOf("$FILE") > -1 || absolutePathUpper.IndexOf("/VUPLOAD/") > -1)
            {
                // The browser signs in on the server's own login form, so the password stays out
                // of the address, the browser's history and the log.
                var credential = await _loginService.GetCredentialAsync().ConfigureAwait(false);
                // With no stored credential, the attachment URL is opened unchanged.
                if (credential != null)
                {
                    // The login URL on the document endpoint carries only the username and the
                    // original path as redirectTo.
                    url = await _urlProvider.GetAsync(
                            BaseEndpoint.Document, 
                            "/names.nsf", 
                            ("login", ""), 
                            ("username", credential.Value.Item1),
                            ("redirectTo", url.AbsolutePath))
                        .ConfigureAwait(true);
                }
            }

            // A file URL keeps only its path, which is re-rooted on the document endpoint.
            if (url.IsFile)
            {
                url = await _urlProvider.GetAsync(BaseEndpoint.Document, url.AbsolutePath).ConfigureAwait(true);
            }

            if (openDeviceBrowser)
            {
                // Not awaited; a failure to launch is only logged.
                Launcher.OpenAsync(url).LogErrorsAndSilence(Logger, "Unable to open URI {Uri}.", url);
            }
            else
            {
                LaunchInAppBrowser?.Invoke(url.AbsoluteUri);
            }

            return null;
        }

        private static bool IsAnchorLink(Uri url, Uri baseUrl)
        {
            return url.GetLeftPart(UriPartial.Authority) == baseUrl.GetLeftPart(UriPartial.Authority)
                    && url.AbsolutePath == "/"
                    && !string.IsNullOrWhiteSpace(url.Fragment);
        }

        private static bool IsInternalIoSNavigationEvent(Uri url)
        {
            // Matches file URLs whose path contains "containers/Bundle/Application", the location
            // of an iOS application bundle.
            return url.IsFile
                   && url.AbsolutePath.IndexOf("containers/Bundle/Application", StringComparison.OrdinalIgnoreCase) != -1;
        }

        private string PageViewErrorHtml(string message, bool showLoader)
        {
            // Uses the separate message stylesheet, with no colour token replacement; showLoader
            // adds a loader div below the message, as in the synchronization-in-progress case.
            var styles = Properties.Resources.StylesMessage;
            var loaderHtml = showLoader ? @"<p></p><div class=""loader""></div>" : "";
            return $@"<html><head>
    <meta name=""viewport"" content=""width=device-width,user-scalable=no"" />
    <style>{styles}</style>
</head>
<body>
    <div class=""centerbox"">
        <div class=""center"">
            <div>{message}</<div>{loaderHtml}
        </div>
    </div>
</body></html>";
        }
    }
}
