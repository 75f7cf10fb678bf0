/*
 * A Xamarin.Forms content view that copies its five bindable properties into its
 * DocumentViewerViewModel and handles web view navigation by asking that view model where to go.
 * The constructor sets up one WhenAnyValue subscription per property, so each binding change is
 * pushed on to the view model. When navigation starts, the view model returns a target. A null
 * target leaves the page alone, a target starting with '#' becomes a script that scrolls to the
 * named element, and any other target becomes the web view's new source.
 */
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Web;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Ioc;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class DocumentViewer : ContentViewWithViewModel<DocumentViewerViewModel>
    {
        /// <summary>
        /// Two-way bindable with a null default.
        /// </summary>
        public static readonly BindableProperty DocumentIdProperty = BindableProperty.Create(nameof(DocumentId), typeof(string), typeof(DocumentViewer), null, BindingMode.TwoWay);


        public string DocumentId
        {
            get { return (string)GetValue(DocumentIdProperty); }
            set { SetValue(DocumentIdProperty, value); }
        }


        public static readonly BindableProperty InjectTitleAndPublisherProperty = BindableProperty.Create(nameof(InjectTitleAndPublisher), typeof(bool), typeof(DocumentViewer), false, BindingMode.TwoWay);
        public bool InjectTitleAndPublisher
        {
            get { return (bool)GetValue(InjectTitleAndPublisherProperty); }
            set { SetValue(InjectTitleAndPublisherProperty, value); }
        }

        public static readonly BindableProperty NavigateToNewDocumentProperty = BindableProperty.Create(nameof(NavigateToNewDocument), typeof(Action<string>), typeof(DocumentViewer), null, BindingMode.TwoWay);
        public Action<string> NavigateToNewDocument
        {
            get { return (Action<string>)GetValue(NavigateToNewDocumentProperty); }
            set { SetValue(NavigateToNewDocumentProperty, value); }
        }

        public static readonly BindableProperty LaunchInAppBrowserProperty = BindableProperty.Create(nameof(LaunchInAppBrowser), typeof(Action<string>), typeof(DocumentViewer), null, BindingMode.TwoWay);
        public Action<string> LaunchInAppBrowser
        {
            get { return (Action<string>)GetValue(LaunchInAppBrowserProperty); }
            set { SetValue(LaunchInAppBrowserProperty, value); }
        }

        public static readonly BindableProperty ExpandAllProperty = BindableProperty.Create(nameof(ExpandAll), typeof(bool), typeof(DocumentViewer), false, BindingMode.TwoWay);
        public bool ExpandAll
        {
            get { return (bool)GetValue(ExpandAllProperty); }
            set { SetValue(ExpandAllProperty, value); }
        }

        public DocumentViewer()
        {
            InitializeComponent();

            // ReactiveUI's WhenAnyValue emits the current value on subscribe and then each change,
            // so the view model also gets the initial values. ViewModel is read inside each
            // callback, so it must exist when a value is emitted. The subscriptions are discarded
            // rather than disposed.
            _ = this.WhenAnyValue(v => v.DocumentId)
                    .Subscribe(id => ViewModel.DocumentId = id);
            _ = this.WhenAnyValue(v => v.InjectTitleAndPublisher)
                    .Subscribe(v => ViewModel.InjectTitleAndPublisher = v);
            _ = this.WhenAnyValue(v => v.NavigateToNewDocument)
                    .Subscribe(v => ViewModel.NavigateToNewDocument = v);
            _ = this.WhenAnyValue(v => v.LaunchInAppBrowser)
                    .Subscribe(v => ViewModel.LaunchInAppBrowser = v);
            _ = this.WhenAnyValue(v => v.ExpandAll)
                    .Subscribe(v => ViewModel.ExpandAll = v);
        }

        /// <summary>
        /// Any exception is caught and logged here, because one escaping an async void handler
        /// would not reach a caller. ConfigureAwait(true) resumes on the captured context, where
        /// Eval and Source are then used.
        /// </summary>
        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            try
            {
                var url = (await ViewModel.BrowserNavigationStarted(e).ConfigureAwait(true));
                if (url != null)
                {
                    if (sender is WebView wv)
                    {
                        // For "#Section%201" the script first looks up the name "Section%201",
                        // then the URL-decoded "Section 1", and scrolls to the first match. If
                        // neither name matches, it does nothing.
                        if (url.StartsWith("#"))
                        {
                            var script = $@"
                            var elems = document.getElementsByName('{EscapeJsString(url[1..])}');
                            if (elems.length > 0)
                                elems[0].scrollIntoView();
                            else
                            {{
                                elems = document.getElementsByName('{EscapeJsString(HttpUtility.UrlDecode(url[1..]))}');
                                if (elems.length > 0)
                                    elems[0].scrollIntoView();
                            }}";
                            wv.Eval(script);
                        }
                        else
                            wv.Source = url;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred handling browser navigation.");
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added before quotes and line breaks
        /// are not doubled again. For example, it's becomes it\'s, keeping the value inside the
        /// single-quoted script literal. Null input gives null.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// A Serilog logger tagged with this view's type as its source context.
        /// </summary>
        private readonly ILogger _logger = Log.ForContext<DocumentViewer>();

    }
}
