// Stand-in for the Android OS and the Xamarin.Forms Android platform around 006: launches the activity, shows the app's pages (renderers, layout, Appearing/Disappearing, collection items) and its dialogs; the runner reads and drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Android.App;
using FormsPlatform;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Activity = Android.App.Activity;
using Application = Xamarin.Forms.Application;
using View = Xamarin.Forms.View;

namespace Android.Host
{
    /// <summary>An open alert or action sheet; Answer(-1) dismisses it (back).</summary>
    public sealed class HostDialog
    {
        private readonly Action<int> _answer;

        internal HostDialog(string title, string message, IEnumerable<string> buttons, Action<int> answer)
        {
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            _answer = answer;
        }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        public void Answer(int button)
        {
            AndroidHost.CloseDialog(this);
            _answer(button);
        }
    }

    public static class AndroidHost
    {
        private static readonly List<HostDialog> Dialogs = new List<HostDialog>();
        private static readonly HashSet<Element> Watched = new HashSet<Element>();
        private static readonly ConditionalWeakTable<ItemsView, ItemsState> Items = new ConditionalWeakTable<ItemsView, ItemsState>();
        private static List<Page> _shown = new List<Page>();
        private static VisualElement _focused;
        private static int _work;
        private static int _updateQueued;

        public static Activity Activity { get; private set; }

        public static Application Application { get; private set; }

        /// <summary>True while the host has work in flight off the UI thread (web pages loading).</summary>
        public static bool IsBusy => Volatile.Read(ref _work) > 0;

        public static HostDialog Dialog
        {
            get
            {
                lock (Dialogs)
                    return Dialogs.LastOrDefault();
            }
        }

        /// <summary>The app's area in Forms units: the screen less the status bar and the navigation bar.</summary>
        public static Rectangle ContentBounds => new Rectangle(0, 0, Device.Info.PixelScreenSize.Width / Device.Info.ScalingFactor,
            (Device.Info.PixelScreenSize.Height - Views.WindowInsets.StatusBarHeight - Views.WindowInsets.NavigationBarHeight) / Device.Info.ScalingFactor);

        /// <summary>Starts the activity as Android does: create, OnCreate(null), OnStart, OnResume, on the UI thread.</summary>
        public static TActivity Launch<TActivity>() where TActivity : Activity, new()
        {
            FormsPlatformHost.Init();
            return FormsPlatformHost.RunOnUiThread(() =>
            {
                var activity = new TActivity();
                Activity = activity;
                Android.App.Application.Context ??= activity;
                activity.OnCreate(null);
                activity.OnStart();
                activity.OnResume();
                return activity;
            });
        }

        /// <summary>The activity leaves the screen: OnPause, OnStop.</summary>
        public static void Stop() => FormsPlatformHost.RunOnUiThread(() =>
        {
            Activity?.OnPause();
            Activity?.OnStop();
        });

        /// <summary>The pages on screen, outermost first: the top modal page (else the main page) and the current page of each container in it.</summary>
        public static IReadOnlyList<Page> ShownPages()
        {
            var pages = new List<Page>();
            var main = Application?.MainPage;
            for (var page = main?.Navigation.ModalStack.LastOrDefault() ?? main; page != null;)
            {
                pages.Add(page);
                page = page switch
                {
                    NavigationPage navigationPage => navigationPage.CurrentPage,
                    MultiPage<Page> multiPage => multiPage.CurrentPage,
                    FlyoutPage flyoutPage => flyoutPage.Detail,
                    _ => null
                };
            }

            return pages;
        }

        /// <summary>The item views shown for an items view (CollectionView), in item order.</summary>
        public static IReadOnlyList<(object Item, View View)> ItemViews(ItemsView itemsView) =>
            Items.TryGetValue(itemsView, out var state) ? state.Views : Array.Empty<(object, View)>();

        /// <summary>Brings the screen up to date with the app (UI thread): renderers, item views, layout, Appearing/Disappearing.</summary>
        public static void Update()
        {
            Interlocked.Exchange(ref _updateQueued, 0);
            var main = Application?.MainPage;
            if (main == null)
                return;
            foreach (var root in new[] { main }.Concat(main.Navigation.ModalStack).ToList())
            {
                Realize(root);
                if (root.Bounds != ContentBounds)
                    root.Layout(ContentBounds);
            }

            foreach (var itemsView in Watched.OfType<ItemsView>().Where(v => v.Width > 0))
                LayoutItems(itemsView);

            var shown = ShownPages().ToList();
            foreach (var page in _shown.Where(p => !shown.Contains(p)).Reverse())
                page.SendDisappearing();
            _shown = shown;
            foreach (var page in shown)
                page.SendAppearing();
        }

        /// <summary>Gives the input focus to an element (null: nobody), as a tap on it or its Focus() call does (UI thread).</summary>
        public static void Focus(VisualElement element)
        {
            if (_focused == element)
                return;
            var previous = _focused;
            _focused = element;
            if (previous != null)
                ((IElementController)previous).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            if (element != null)
                ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
        }

        /// <summary>Opens a picker's items as Android's picker dialog does: choosing one selects it, back leaves the selection (UI thread).</summary>
        public static void OpenPicker(Picker picker) => Open(new HostDialog(picker.Title, null, picker.Items, i =>
        {
            if (i >= 0)
                ((IElementController)picker).SetValueFromRenderer(Picker.SelectedIndexProperty, i);
        }));

        internal static void BeginWork() => Interlocked.Increment(ref _work);

        internal static void EndWork() => Interlocked.Decrement(ref _work);

        internal static void CloseDialog(HostDialog dialog)
        {
            lock (Dialogs)
                Dialogs.Remove(dialog);
        }

        internal static void Load(FormsAppCompatActivity activity, Application application)
        {
            Application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, args) =>
                Open(new HostDialog(args.Title, args.Message, new[] { args.Accept, args.Cancel }, i => args.SetResult(i == 0 && args.Accept != null))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName, (page, args) =>
            {
                var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Cancel }).Where(b => b != null).ToList();
                Open(new HostDialog(args.Title, null, buttons, i => args.SetResult(i >= 0 ? buttons[i] : args.Cancel)));
            });
            application.PropertyChanged += (s, e) => QueueUpdate();
            application.DescendantAdded += (s, e) => QueueUpdate();
            application.DescendantRemoved += (s, e) => QueueUpdate();
            application.ModalPushed += (s, e) => QueueUpdate();
            application.ModalPopped += (s, e) => QueueUpdate();
            QueueUpdate();
        }

        private static void Open(HostDialog dialog)
        {
            lock (Dialogs)
                Dialogs.Add(dialog);
        }

        private static void QueueUpdate()
        {
            if (Interlocked.Exchange(ref _updateQueued, 1) == 0)
                Device.BeginInvokeOnMainThread(Update);
        }

        private static void Realize(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                if (Platform.GetRenderer(visual) == null)
                    Platform.CreateRendererWithContext(visual, Activity);
            }

            var first = Watched.Add(element);
            if (first && element is NavigationPage or MultiPage<Page> or FlyoutPage or ItemsView)
                element.PropertyChanged += (s, e) => QueueUpdate();
            if (first && element is InputView or SearchBar)
            {
                ((VisualElement)element).FocusChangeRequested += (s, e) =>
                {
                    Focus(e.Focus ? (VisualElement)s : _focused == s ? null : _focused);
                    e.Result = true;
                };
            }
            if (element is ItemsView itemsView)
                RealizeItems(itemsView);
            if (element is ListView listView)
            {
                foreach (var cell in ((ITemplatedItemsView<Cell>)listView).TemplatedItems.OfType<ViewCell>())
                    Realize(cell.View);
            }

            if (element is Page page && NavigationPage.GetTitleView(page) is View titleView)
                Realize(titleView);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Realize(child);
        }

        /// <summary>Makes one view per item from the item template (reusing the views of items still there), plus header, footer and empty view, as logical children.</summary>
        private static void RealizeItems(ItemsView itemsView)
        {
            var state = Items.GetOrCreateValue(itemsView);
            if (!ReferenceEquals(state.Source, itemsView.ItemsSource) || !ReferenceEquals(state.Template, itemsView.ItemTemplate))
            {
                if (state.Source is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= state.OnCollectionChanged;
                if (itemsView.ItemsSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += state.OnCollectionChanged;
                state.Source = itemsView.ItemsSource;
                state.Template = itemsView.ItemTemplate;
                foreach (var (_, view) in state.Views)
                    itemsView.RemoveLogicalChild(view);
                state.Views = new List<(object, View)>();
            }

            var old = state.Views.ToList();
            var views = new List<(object Item, View View)>();
            // A copy: building an item's view can change the source on this same thread.
            foreach (var item in (itemsView.ItemsSource ?? Array.Empty<object>()).Cast<object>().ToList())
            {
                var index = old.FindIndex(o => Equals(o.Item, item));
                if (index >= 0)
                {
                    views.Add(old[index]);
                    old.RemoveAt(index);
                    continue;
                }

                var template = itemsView.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, itemsView) : itemsView.ItemTemplate;
                var content = template?.CreateContent();
                var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                itemsView.AddLogicalChild(view);
                views.Add((item, view));
            }

            foreach (var (_, view) in old)
                itemsView.RemoveLogicalChild(view);
            state.Views = views;

            var extras = new[] { itemsView.EmptyView, (itemsView as StructuredItemsView)?.Header, (itemsView as StructuredItemsView)?.Footer };
            foreach (var extra in extras.OfType<View>().Where(v => v.Parent == null))
                itemsView.AddLogicalChild(extra);
        }

        /// <summary>Places header, items (in rows of the grid's span, or side by side when horizontal) and footer, in the items view's coordinates.</summary>
        private static void LayoutItems(ItemsView itemsView)
        {
            var structured = itemsView as StructuredItemsView;
            var items = ItemViews(itemsView).Select(i => i.View).ToList();
            // A horizontal GridItemsLayout is laid out as one row here with its Span ignored,
            // whereas on Android Span sets the number of rows.
            if ((structured?.ItemsLayout as ItemsLayout)?.Orientation == ItemsLayoutOrientation.Horizontal)
            {
                var x = 0.0;
                foreach (var view in items)
                {
                    var width = view.Measure(double.PositiveInfinity, itemsView.Height).Request.Width;
                    view.Layout(new Rectangle(x, 0, width, itemsView.Height));
                    x += width;
                }

                return;
            }

            var y = 0.0;
            void Row(IEnumerable<View> row, double width)
            {
                var height = 0.0;
                foreach (var (view, column) in row.Select((v, i) => (v, i)))
                {
                    var request = view.Measure(width, double.PositiveInfinity).Request;
                    view.Layout(new Rectangle(column * width, y, width, request.Height));
                    height = Math.Max(height, request.Height);
                }

                y += height;
            }

            // The layout's item spacing (ItemSpacing, or VerticalItemSpacing and
            // HorizontalItemSpacing of a grid) is not applied in this stub; the Forms Android
            // renderer adds it between items.
            var span = Math.Max(1, (structured?.ItemsLayout as GridItemsLayout)?.Span ?? 1);
            Row(new[] { structured?.Header }.OfType<View>(), itemsView.Width);
            Row(new[] { items.Count == 0 ? itemsView.EmptyView : null }.OfType<View>(), itemsView.Width);
            foreach (var row in items.Chunk(span))
                Row(row, itemsView.Width / span);
            Row(new[] { structured?.Footer }.OfType<View>(), itemsView.Width);
        }

        private sealed class ItemsState
        {
            public IEnumerable Source { get; set; }

            public DataTemplate Template { get; set; }

            public List<(object Item, View View)> Views { get; set; } = new List<(object, View)>();

            public void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => QueueUpdate();
        }
    }
}
