// Stand-in for Mono.Android's views (View, ViewGroup, MotionEvent, window insets, menus, LayoutInflater, widgets, WebView): a small native view tree that the renderers build and the runner reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Widget;

namespace Android.Views
{
    public class View
    {
        private static int _lastId = 0x00100000;

        public View(Context context) => Context = context;

        public Context Context { get; }

        public int Id { get; set; } = -1;

        public ViewGroup Parent { get; internal set; }

        public Drawable Background { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public (int Left, int Top, int Right, int Bottom) Padding { get; private set; }

        /// <summary>The window's insets: this device's status and navigation bars.</summary>
        public WindowInsets RootWindowInsets => WindowInsets.Device;

        /// <summary>
        /// The first id here is 0x00100001, where Android's generateViewId starts counting at 1.
        /// </summary>
        public static int GenerateViewId() => System.Threading.Interlocked.Increment(ref _lastId);

        public void SetPadding(int left, int top, int right, int bottom) => Padding = (left, top, right, bottom);
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public void AddView(View child) => AddView(child, -1, child.LayoutParameters);

        public void AddView(View child, int index, LayoutParams layoutParams)
        {
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent.");
            child.Parent = this;
            // A child with no params gets wrap-content in both directions in every group,
            // FrameLayout included, whose Android version defaults to match-parent. The params are
            // kept as given, not converted to the parent's params type.
            child.LayoutParameters = layoutParams ?? child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            _children.Insert(index < 0 ? _children.Count : index, child);
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children)
                child.Parent = null;
            _children.Clear();
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source) : this(source?.Width ?? WrapContent, source?.Height ?? WrapContent)
            {
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams margins)
                {
                    LeftMargin = margins.LeftMargin;
                    TopMargin = margins.TopMargin;
                    RightMargin = margins.RightMargin;
                    BottomMargin = margins.BottomMargin;
                }
            }

            public int LeftMargin { get; set; }

            public int TopMargin { get; set; }

            public int RightMargin { get; set; }

            public int BottomMargin { get; set; }
        }
    }

    public class Window
    {
        public View DecorView { get; } = new FrameLayout(null);
    }

    public sealed class WindowInsets
    {
        /// <summary>24 dp and 48 dp at this device's density of 3.</summary>
        internal const int StatusBarHeight = 72;
        internal const int NavigationBarHeight = 144;
        internal static readonly WindowInsets Device = new WindowInsets();

        public int SystemWindowInsetLeft => 0;

        public int SystemWindowInsetTop => StatusBarHeight;

        /// <summary>
        /// Only status and navigation bars are nonzero, and at fixed heights whatever the
        /// orientation. The caption bar and any other type always give 0.
        /// </summary>
        public Insets GetInsets(int typeMask) => new Insets(0,
            (typeMask & Type.StatusBars()) != 0 ? StatusBarHeight : 0,
            0,
            (typeMask & Type.NavigationBars()) != 0 ? NavigationBarHeight : 0);

        public static class Type
        {
            public static int StatusBars() => 1;

            public static int NavigationBars() => 2;

            public static int CaptionBar() => 4;

            public static int SystemBars() => StatusBars() | NavigationBars() | CaptionBar();
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3
    }

    public sealed class MotionEvent
    {
        public MotionEventActions Action { get; private set; }

        public long DownTime { get; private set; }

        public long EventTime { get; private set; }

        /// <summary>Screen position in device pixels.</summary>
        public float RawX { get; private set; }

        public float RawY { get; private set; }

        /// <summary>
        /// metaState is dropped and only raw screen coordinates are stored, while Android's
        /// MotionEvent keeps the meta state and also gives view-relative X and Y.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, RawX = x, RawY = y };
    }

    public interface IMenuItem
    {
        int ItemId { get; }

        string TitleFormatted { get; }

        bool IsChecked { get; }

        IMenuItem SetChecked(bool isChecked);
    }

    public interface IMenu
    {
        int Size();

        IMenuItem GetItem(int index);

        IMenuItem Add(int groupId, int itemId, int order, string title);

        void Clear();
    }

    internal sealed class Menu : IMenu
    {
        private readonly List<Item> _items = new List<Item>();

        public int Size() => _items.Count;

        public IMenuItem GetItem(int index) => _items[index];

        /// <summary>
        /// groupId and order are ignored and items stay in the order added, while Android's menus
        /// sort items by their order value.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new Item(this, itemId, title);
            _items.Add(item);
            return item;
        }

        public void Clear() => _items.Clear();

        /// <summary>Items are checked one at a time, like a bottom bar's.</summary>
        private sealed class Item : IMenuItem
        {
            private readonly Menu _menu;

            public Item(Menu menu, int itemId, string title)
            {
                _menu = menu;
                ItemId = itemId;
                TitleFormatted = title;
            }

            public int ItemId { get; }

            public string TitleFormatted { get; }

            public bool IsChecked { get; private set; }

            public IMenuItem SetChecked(bool isChecked)
            {
                if (isChecked)
                {
                    foreach (var other in _menu._items)
                        other.IsChecked = false;
                }

                IsChecked = isChecked;
                return this;
            }
        }
    }

    public sealed class LayoutInflater
    {
        private readonly Context _context;

        private LayoutInflater(Context context) => _context = context;

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>Builds the views of a layout resource (Resources/layout/NAME.xml next to the app) named by its id in the app's Resource.Layout.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var name = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.IsDynamic ? Type.EmptyTypes : a.GetTypes().Where(t => t.FullName.EndsWith(".Resource+Layout", StringComparison.Ordinal)))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == resource)?.Name
                ?? throw new Resources.NotFoundException($"Resource ID #0x{resource:x}");
            var view = Create(XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml")).Root);
            if (root == null)
                return view;
            root.AddView(view);
            return root;
        }

        private View Create(XElement element)
        {
            // A tag naming no known view class gives a plain View here, where Android's inflater
            // throws an InflateException.
            var type = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName) ?? typeof(View).Assembly.GetType("Android.Views." + element.Name.LocalName) ?? typeof(View);
            // No attribute of the element, such as an id, text or layout size, is applied, unlike
            // Android's inflater.
            var view = (View)Activator.CreateInstance(type, _context);
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Create(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public bool AllCaps { get; private set; }

        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;
    }

    public class Button : TextView
    {
        /// <summary>The Material theme's button: a background and all-caps text.</summary>
        public Button(Context context) : base(context)
        {
            Background = new Drawable();
            SetAllCaps(true);
        }
    }

    public class EditText : TextView
    {
        /// <summary>The theme's edit text: an underline background and some padding.</summary>
        public EditText(Context context) : base(context)
        {
            Background = new Drawable();
            LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            SetPadding(12, 30, 12, 30);
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public enum LayoutRules
    {
        Above = 2,
        AlignParentBottom = 12
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public Dictionary<LayoutRules, int> Rules { get; } = new Dictionary<LayoutRules, int>();

            public void AddRule(LayoutRules verb, int subject = -1) => Rules[verb] = subject;
        }
    }
}

namespace Android.Webkit
{
    using Android.Views;

    public class WebSettings
    {
        /// <summary>Off: links that ask for a new window load in the same view, which is all this web view does.</summary>
        public bool MultipleWindows { get; private set; }

        public void SetSupportMultipleWindows(bool support) => MultipleWindows = support;
    }

    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    /// <summary>Loads pages (http, https, file or given html) and keeps a history; the runner reads Html and clicks links.</summary>
    public class WebView : ViewGroup
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly List<(string Url, string Html)> _history = new List<(string, string)>();
        private int _index = -1;
        private WebViewClient _client = new WebViewClient();
        private int _loadVersion;

        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url => _index >= 0 ? _history[_index].Url : null;

        public string Html => _index >= 0 ? _history[_index].Html : null;

        public bool IsLoading { get; private set; }

        public void SetWebViewClient(WebViewClient client) => _client = client ?? new WebViewClient();

        public void LoadUrl(string url)
        {
            // A link to a fragment of the shown page only moves within it.
            var sameDocument = Url != null && Html != null && url.Contains('#') && url.Split('#')[0] == Url.Split('#')[0];
            Push(url, sameDocument ? Html : null);
            if (sameDocument)
                Finished(url);
            else
                Load(url);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            // mimeType, encoding and historyUrl are ignored. Android's WebView uses historyUrl, or
            // about:blank when it is null, as the history entry.
            var url = baseUrl ?? "about:blank";
            Push(url, data ?? "");
            Finished(url);
        }

        public bool CanGoBack() => _index > 0;

        public bool CanGoForward() => _index < _history.Count - 1;

        public void GoBack() => Go(-1);

        public void GoForward() => Go(1);

        public void Reload() => Go(0);

        /// <summary>A tap on a link in the page: the client may take it over, else the page loads in this view.</summary>
        public void ClickLink(string url)
        {
            if (!_client.ShouldOverrideUrlLoading(this, url))
                LoadUrl(url);
        }

        private void Push(string url, string html)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add((url, html));
            _index = _history.Count - 1;
        }

        private void Go(int step)
        {
            if (_index + step < 0 || _index + step >= _history.Count)
                return;
            _index += step;
            var fetchable = Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "file";
            if (Html != null && (step != 0 || !fetchable))
                Finished(Url);
            else
                Load(Url);
        }

        private async void Load(string url)
        {
            var version = ++_loadVersion;
            var index = _index;
            IsLoading = true;
            AndroidHost.BeginWork();
            string html;
            try
            {
                html = await Fetch(url).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure becomes page text and is still reported through OnPageFinished,
                // while Android's WebView also calls the client's error callback, which this
                // client lacks.
                html = $"<h1>Webpage not available</h1><p>The webpage at {url} could not be loaded because: {ex.Message}</p>";
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (version == _loadVersion)
                {
                    _history[index] = (url, html);
                    IsLoading = false;
                    Finished(url);
                }

                AndroidHost.EndWork();
            });
        }

        private static async Task<string> Fetch(string url)
        {
            var uri = new Uri(url);
            // Only http, https and file URLs load. Schemes such as data or about, which Android's
            // WebView loads, get the error page.
            return uri.Scheme switch
            {
                "http" or "https" => await Http.GetStringAsync(uri).ConfigureAwait(false),
                "file" => await File.ReadAllTextAsync(uri.LocalPath).ConfigureAwait(false),
                _ => throw new InvalidOperationException("net::ERR_UNKNOWN_URL_SCHEME")
            };
        }

        private void Finished(string url) => _client.OnPageFinished(this, url);
    }
}
