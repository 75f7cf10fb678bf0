// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsAppCompatActivity, the renderer bases 006 derives from (each holding a small native view) and the registry that creates exported renderers.
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;
using FormsPlatform;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using AButton = Android.Widget.Button;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AWebView = Android.Webkit.WebView;
using FormsApplication = Xamarin.Forms.Application;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        /// <summary>Sets up the Forms platform (services, UI thread, Essentials' main thread) and registers the exported renderers of the loaded assemblies.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            FormsPlatformHost.Init();
            FormsPlatformHost.RunOnUiThread(() => MainThread.SetMainThread(FormsPlatformHost.UiContext, Environment.CurrentManagedThreadId));
            if (!IsInitialized)
                Xamarin.Forms.Internals.Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            Context = activity;
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private FormsApplication _application;
        private bool _started;

        protected void LoadApplication(FormsApplication application)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
            FormsApplication.Current = application;
            AndroidHost.Load(this, application);
        }

        protected internal override void OnStart()
        {
            base.OnStart();
            if (_started)
                _application?.SendResume();
            else
                _application?.SendStart();
            _started = true;
        }

        protected internal override void OnStop()
        {
            base.OnStop();
            _application?.SendSleep();
        }

        /// <summary>The top modal page, else the main page, may handle back; an unhandled back pops the modal page or finishes the activity.</summary>
        public override void OnBackPressed()
        {
            var main = _application?.MainPage;
            var modal = main?.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    _ = main.Navigation.PopModalAsync();
                return;
            }

            if (main?.SendBackButtonPressed() != true)
                base.OnBackPressed();
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) => new AColor(Byte(self.R), Byte(self.G), Byte(self.B), Byte(self.A));

        private static byte Byte(double component) => (byte)Math.Round(Math.Clamp(component, 0, 1) * 255);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        AView View { get; }

        void SetElement(VisualElement element);
    }

    public static class Platform
    {
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        public static IVisualElementRenderer GetRenderer(VisualElement element) => Renderers.TryGetValue(element, out var renderer) ? renderer : null;

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer) => Renderers.AddOrUpdate(element, renderer);

        /// <summary>Creates the renderer exported for the element's type (or a base type), or null when none is exported.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var type = Registrar.Registered.GetHandlerTypeForObject(element);
            // With no exported renderer this returns null, where Xamarin.Forms falls back to a
            // default renderer for the element.
            if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type))
                return null;
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, context);
            SetRenderer(element, renderer);
            renderer.SetElement(element);
            return renderer;
        }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public AView View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null)
                Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected abstract TNativeView CreateNativeControl();

        protected void SetNativeControl(TNativeView control)
        {
            RemoveAllViews();
            Control = control;
            AddView(control);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
                SetNativeControl(CreateNativeControl());
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// The native button never takes the Button's text or colors and never reports clicks back,
        /// where Xamarin.Forms' button renderer copies those properties and forwards clicks to the
        /// element.
        /// </summary>
        protected override AButton CreateNativeControl() => new AButton(Context);
    }

    public class EntryRenderer : ViewRenderer<Entry, EditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// No Text or Placeholder is copied from the Entry into the EditText, nor typed text back,
        /// unlike Xamarin.Forms' entry renderer.
        /// </summary>
        protected override EditText CreateNativeControl() => new EditText(Context);
    }

    public class EditorRenderer : ViewRenderer<Editor, EditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// As with the entry, the Editor's text is not copied either way, unlike Xamarin.Forms'
        /// editor renderer.
        /// </summary>
        protected override EditText CreateNativeControl() => new EditText(Context);
    }

    /// <summary>Loads the element's source into the native web view and reports link taps (Navigating, which may cancel) and finished pages (Navigated).</summary>
    public class WebViewRenderer : ViewRenderer<WebView, AWebView>
    {
        private WebNavigationEvent _nextEvent = WebNavigationEvent.NewPage;

        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected override AWebView CreateNativeControl() => new AWebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                e.OldElement.GoBackRequested -= OnGoBack;
                e.OldElement.GoForwardRequested -= OnGoForward;
                e.OldElement.ReloadRequested -= OnReload;
            }

            if (e.NewElement == null)
                return;
            Control.SetWebViewClient(new FormsWebViewClient(this));
            e.NewElement.GoBackRequested += OnGoBack;
            e.NewElement.GoForwardRequested += OnGoForward;
            e.NewElement.ReloadRequested += OnReload;
            LoadSource();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                LoadSource();
        }

        private void LoadSource()
        {
            _nextEvent = WebNavigationEvent.NewPage;
            switch (Element.Source)
            {
                case UrlWebViewSource url when !string.IsNullOrEmpty(url.Url):
                    Control.LoadUrl(url.Url);
                    break;
                case HtmlWebViewSource html:
                    Control.LoadDataWithBaseURL(html.BaseUrl ?? "file:///android_asset/", html.Html, "text/html", "UTF-8", null);
                    break;
            }
        }

        private void OnGoBack(object sender, EventArgs e) => Go(WebNavigationEvent.Back, Control.GoBack);

        private void OnGoForward(object sender, EventArgs e) => Go(WebNavigationEvent.Forward, Control.GoForward);

        private void OnReload(object sender, EventArgs e) => Go(WebNavigationEvent.Refresh, Control.Reload);

        private void Go(WebNavigationEvent navigationEvent, Action action)
        {
            _nextEvent = navigationEvent;
            action();
        }

        private sealed class FormsWebViewClient : global::Android.Webkit.WebViewClient
        {
            private readonly WebViewRenderer _renderer;

            public FormsWebViewClient(WebViewRenderer renderer) => _renderer = renderer;

            public override bool ShouldOverrideUrlLoading(AWebView view, string url)
            {
                if (_renderer.Element == null)
                    return false;
                var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
                _renderer.Element.SendNavigating(args);
                _renderer._nextEvent = WebNavigationEvent.NewPage;
                return args.Cancel;
            }

            public override void OnPageFinished(AWebView view, string url)
            {
                var element = _renderer.Element;
                if (element == null)
                    return;
                IWebViewController controller = element;
                controller.CanGoBack = view.CanGoBack();
                controller.CanGoForward = view.CanGoForward();
                // The result is always Success: Xamarin.Forms' client reports Failure when the
                // native web view signals a load error, and this client has no error callback.
                element.SendNavigated(new WebNavigatedEventArgs(_renderer._nextEvent, element.Source, url, WebNavigationResult.Success));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    using Google.Android.Material.BottomNavigation;
    using Google.Android.Material.Navigation;
    using ARelativeLayout = global::Android.Widget.RelativeLayout;

    /// <summary>Native tree: a RelativeLayout holding the page container (child 0) and the BottomNavigationView (child 1), one menu item per child page.</summary>
    public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>, NavigationBarView.IOnItemSelectedListener
    {
        private BottomNavigationView _bottomNavigationView;

        public TabbedPageRenderer(Context context) : base(context)
        {
        }

        public bool OnNavigationItemSelected(IMenuItem item)
        {
            if (Element == null || item.ItemId >= Element.Children.Count)
                return false;
            Element.CurrentPage = Element.Children[item.ItemId];
            return true;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
                e.OldElement.PagesChanged -= OnPagesChanged;
            if (e.NewElement == null)
                return;

            // Tabs always sit in a bottom navigation bar here, whereas Xamarin.Forms on Android
            // shows top tabs unless the page's toolbar placement is set to bottom.
            RemoveAllViews();
            var layout = new ARelativeLayout(Context);
            _bottomNavigationView = new BottomNavigationView(Context) { Id = GenerateViewId() };
            _bottomNavigationView.SetOnItemSelectedListener(this);
            var barParams = new ARelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            barParams.AddRule(LayoutRules.AlignParentBottom);
            var contentParams = new ARelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            contentParams.AddRule(LayoutRules.Above, _bottomNavigationView.Id);
            // The page container stays empty because no child page is rendered into it, unlike
            // Xamarin.Forms, which shows the current page there.
            layout.AddView(new FrameLayout(Context) { Id = GenerateViewId() }, -1, contentParams);
            layout.AddView(_bottomNavigationView, -1, barParams);
            AddView(layout, -1, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));

            e.NewElement.PagesChanged += OnPagesChanged;
            UpdateMenu();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == nameof(TabbedPage.CurrentPage) && Element.Children.IndexOf(Element.CurrentPage) is var index and >= 0)
                _bottomNavigationView.Menu.GetItem(index).SetChecked(true);
        }

        /// <summary>
        /// The menu is rebuilt only when pages are added or removed, so a child's later Title
        /// change does not reach its tab, which Xamarin.Forms does update.
        /// </summary>
        private void OnPagesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => UpdateMenu();

        private void UpdateMenu()
        {
            var menu = _bottomNavigationView.Menu;
            menu.Clear();
            for (var i = 0; i < Element.Children.Count; i++)
                menu.Add(0, i, i, Element.Children[i].Title).SetChecked(Element.Children[i] == Element.CurrentPage);
        }
    }
}
