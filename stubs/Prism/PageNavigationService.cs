// Stand-in for Prism.Forms navigation (not served by the package registry): navigation by name over Xamarin.Forms pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Common;
using Prism.Ioc;
using Prism.Logging;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// Absolute paths ("/A/B") replace the main page, relative ones ("A", "../A") start at this service's page.
    /// A NavigationPage segment wraps the pages after it; a TabbedPage segment followed by a tab's name selects that tab.
    /// </summary>
    public class PageNavigationService : INavigationService, IPageAware
    {
        private static readonly ConditionalWeakTable<Page, object> Hooked = new ConditionalWeakTable<Page, object>();
        private static readonly ConditionalWeakTable<Page, object> Destroyed = new ConditionalWeakTable<Page, object>();
        private readonly IContainerProvider _container;
        private readonly ILoggerFacade _logger;
        private Element _anchor;

        public PageNavigationService(IContainerProvider container, ILoggerFacade logger)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _logger = logger ?? new DebugLogger();
        }

        public Page Page
        {
            get => FindPage(_anchor);
            set => _anchor = value;
        }

        /// <summary>A navigation service for the page that holds the element (looked up when navigating).</summary>
        public static INavigationService For(Element element)
        {
            var service = ContainerLocator.Container.Resolve<INavigationService>();
            if (service is PageNavigationService own)
                own._anchor = element;
            else if (service is IPageAware aware)
                aware.Page = FindPage(element);
            return service;
        }

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) =>
            Run(() => NavigateCoreAsync(name, parameters, useModalNavigation, animated));

        public Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) =>
            NavigateAsync(uri.OriginalString, parameters, useModalNavigation, animated);

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true) =>
            Run(async () =>
            {
                var from = Page ?? TopPage();
                var navigationParameters = new NavigationParameters().With(parameters, NavigationMode.Back);
                await ConfirmAsync(from, navigationParameters);
                var (popped, now) = await PopAsync(from, useModalNavigation, animated);
                Finish(from, popped, Enumerable.Empty<Page>(), new[] { (Visible(now), navigationParameters) }, navigationParameters);
            });

        public Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters = null) =>
            Run(async () =>
            {
                var from = Page ?? TopPage();
                var navigationPage = NavigationPageOf(from) ?? throw new InvalidOperationException("The page is not in a NavigationPage.");
                var navigationParameters = new NavigationParameters().With(parameters, NavigationMode.Back);
                await ConfirmAsync(from, navigationParameters);
                var popped = navigationPage.Navigation.NavigationStack.Skip(1).ToList();
                await navigationPage.PopToRootAsync(false);
                Finish(from, popped, Enumerable.Empty<Page>(), new[] { (Visible(navigationPage.CurrentPage), navigationParameters) }, navigationParameters);
            });

        internal static string GetPath(Page target)
        {
            var main = Application.Current?.MainPage;
            var parts = new List<string>();
            if (main != null)
            {
                foreach (var root in new[] { main }.Concat(main.Navigation.ModalStack))
                {
                    if (Describe(root, target, parts))
                        break;
                }
            }

            return "/" + string.Join("/", parts);
        }

        internal static Page FindPage(Element element)
        {
            while (element != null && !(element is Page))
                element = element.Parent;
            return (Page)element;
        }

        private Task<INavigationResult> Run(Func<Task> navigation)
        {
            async Task<INavigationResult> Execute()
            {
                try
                {
                    await navigation();
                    return new NavigationResult { Success = true };
                }
                catch (Exception ex)
                {
                    _logger.Log($"Navigation failed: {ex}", Category.Exception, Priority.High);
                    return new NavigationResult { Exception = ex };
                }
            }

            return Device.IsInvokeRequired ? Device.InvokeOnMainThreadAsync(Execute) : Execute();
        }

        private async Task NavigateCoreAsync(string path, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            var absolute = path.StartsWith("/", StringComparison.Ordinal);
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(s => ParseSegment(s, parameters)).ToList();
            if (segments.Count == 0)
                throw new ArgumentException($"'{path}' names no page.", nameof(path));

            var origin = absolute ? TopPage() : Page ?? TopPage();
            var navigationParameters = new NavigationParameters().With(parameters, NavigationMode.New);
            await ConfirmAsync(origin, navigationParameters);

            var oldPages = absolute ? AllPages().ToList() : new List<Page>();
            var from = absolute ? null : origin;
            var created = new List<(Page Page, NavigationParameters Parameters)>();
            var popped = new List<Page>();
            var index = 0;
            while (index < segments.Count)
            {
                if (segments[index].Name == "..")
                {
                    var (pages, now) = await PopAsync(from, useModalNavigation, animated);
                    popped.AddRange(pages);
                    from = Visible(now);
                    index++;
                    continue;
                }

                Page unit;
                (unit, index) = await BuildAsync(segments, index, created);
                await PushAsync(from, unit, useModalNavigation, animated);
                from = Visible(unit);
            }

            var shown = created.Count > 0 || from == null
                ? created
                : new List<(Page, NavigationParameters)> { (from, navigationParameters.With(null, NavigationMode.Back)) };
            var current = AllPages().ToList();
            Finish(origin, popped, oldPages.Where(p => !current.Contains(p)), shown, navigationParameters);
        }

        private void Finish(Page origin, IEnumerable<Page> popped, IEnumerable<Page> replaced,
            IEnumerable<(Page Page, NavigationParameters Parameters)> shown, INavigationParameters parameters)
        {
            if (origin != null)
                Invoke<INavigatedAware>(origin, a => a.OnNavigatedFrom(parameters));
            foreach (var page in popped.Concat(replaced).ToList())
                Destroy(page);
            foreach (var (page, pageParameters) in shown)
            {
                if (page != null)
                    Invoke<INavigatedAware>(page, a => a.OnNavigatedTo(pageParameters));
            }
        }

        private static (string Name, NavigationParameters Parameters) ParseSegment(string text, INavigationParameters parameters)
        {
            var query = text.IndexOf('?');
            var name = Uri.UnescapeDataString(query < 0 ? text : text.Substring(0, query));
            var own = new NavigationParameters(query < 0 ? null : text.Substring(query + 1));
            return (name, own.With(parameters, NavigationMode.New));
        }

        private async Task<(Page Page, int Next)> BuildAsync(
            IReadOnlyList<(string Name, NavigationParameters Parameters)> segments, int index, List<(Page, NavigationParameters)> created)
        {
            var (name, parameters) = segments[index++];
            var page = CreatePage(name);
            created.Add((page, parameters));
            await InitializeAsync(page, parameters);

            if (page is NavigationPage navigationPage)
            {
                while (index < segments.Count && segments[index].Name != ".."
                    && !typeof(NavigationPage).IsAssignableFrom(PageNavigationRegistry.GetPageType(segments[index].Name)))
                {
                    Page child;
                    (child, index) = await BuildAsync(segments, index, created);
                    await navigationPage.PushAsync(child, false);
                }
            }
            else if (page is TabbedPage tabbedPage && index < segments.Count)
            {
                // Prism can also pick or create tabs through the selectedTab and createTab query
                // parameters. This stub ignores them and selects a tab only from the name of the
                // next segment.
                var (tabName, tabParameters) = segments[index];
                var tab = tabbedPage.Children.FirstOrDefault(c =>
                    IsNamed(c, tabName) || c is NavigationPage n && n.RootPage != null && IsNamed(n.RootPage, tabName));
                if (tab != null)
                {
                    tabbedPage.CurrentPage = tab;
                    created.Add((Visible(tab), tabParameters));
                    index++;
                }
            }

            return (page, index);
        }

        private Page CreatePage(string name)
        {
            if (PageNavigationRegistry.GetPageType(name) == null)
                throw new KeyNotFoundException($"No page is registered for navigation under the name '{name}'.");

            var page = _container.Resolve(typeof(object), name) as Page
                ?? throw new InvalidOperationException($"'{name}' is not a Xamarin.Forms page.");
            if (ViewModelLocator.GetAutowireViewModel(page) == null && page.BindingContext == null)
                ViewModelLocator.SetAutowireViewModel(page, true);
            Hook(page);
            return page;
        }

        private static async Task InitializeAsync(Page page, INavigationParameters parameters)
        {
            foreach (var target in ViewAndViewModel(page).ToList())
            {
                if (target is IInitialize initialize)
                    initialize.Initialize(parameters);
                if (target is IInitializeAsync initializeAsync)
                    await initializeAsync.InitializeAsync(parameters);
            }
        }

        private static async Task ConfirmAsync(Page page, INavigationParameters parameters)
        {
            if (page == null)
                return;
            foreach (var target in ViewAndViewModel(page).ToList())
            {
                if (target is IConfirmNavigation confirm && !confirm.CanNavigate(parameters)
                    || target is IConfirmNavigationAsync confirmAsync && !await confirmAsync.CanNavigateAsync(parameters))
                    throw new OperationCanceledException("The page declined the navigation.");
            }
        }

        private static async Task PushAsync(Page from, Page page, bool? useModalNavigation, bool animated)
        {
            if (from == null)
            {
                var application = Application.Current ?? throw new InvalidOperationException("There is no Xamarin.Forms application.");
                var navigation = application.MainPage?.Navigation;
                while (navigation != null && navigation.ModalStack.Count > 0)
                    await navigation.PopModalAsync(false);
                application.MainPage = page;
                return;
            }

            // Prism also reads a useModalNavigation query parameter on a segment. Here only the
            // method argument and the page type decide between a modal push and a push onto the
            // navigation page.
            var navigationPage = useModalNavigation == true || page is NavigationPage ? null : NavigationPageOf(from);
            if (navigationPage != null)
                await navigationPage.PushAsync(page, animated);
            else
                await MainNavigation().PushModalAsync(page, animated);
        }

        private static async Task<(List<Page> Popped, Page Now)> PopAsync(Page from, bool? useModalNavigation, bool animated)
        {
            from ??= TopPage();
            var navigationPage = useModalNavigation == true || from == null ? null : NavigationPageOf(from);
            if (navigationPage != null && navigationPage.Navigation.NavigationStack.Count > 1)
            {
                var page = await navigationPage.PopAsync(animated);
                return (new List<Page> { page }, navigationPage.CurrentPage);
            }

            var navigation = Application.Current?.MainPage?.Navigation;
            if (navigation == null || navigation.ModalStack.Count == 0)
                throw new InvalidOperationException("There is no page to go back to.");

            var modal = await navigation.PopModalAsync(animated);
            return (new List<Page> { modal }, TopPage());
        }

        private static INavigation MainNavigation() =>
            Application.Current?.MainPage?.Navigation ?? throw new InvalidOperationException("There is no main page to navigate from.");

        private static NavigationPage NavigationPageOf(Page page) => page as NavigationPage ?? page?.Parent as NavigationPage;

        private static Page TopPage()
        {
            var main = Application.Current?.MainPage;
            return main == null ? null : Visible(main.Navigation.ModalStack.LastOrDefault() ?? main);
        }

        private static Page Visible(Page page) => page switch
        {
            NavigationPage n when n.CurrentPage != null => Visible(n.CurrentPage),
            TabbedPage t when t.CurrentPage != null => Visible(t.CurrentPage),
            FlyoutPage f when f.Detail != null => Visible(f.Detail),
            _ => page
        };

        private static IEnumerable<Page> Tree(Page page)
        {
            if (page == null)
                yield break;
            yield return page;
            IEnumerable<Page> children = page switch
            {
                NavigationPage n => n.Navigation.NavigationStack,
                TabbedPage t => t.Children,
                FlyoutPage f => new[] { f.Flyout, f.Detail },
                _ => Enumerable.Empty<Page>()
            };
            foreach (var child in children.ToList())
            {
                foreach (var descendant in Tree(child))
                    yield return descendant;
            }
        }

        private static IEnumerable<Page> AllPages()
        {
            var main = Application.Current?.MainPage;
            return main == null ? Enumerable.Empty<Page>() : new[] { main }.Concat(main.Navigation.ModalStack).SelectMany(Tree);
        }

        private static bool Describe(Page page, Page target, List<string> parts)
        {
            parts.Add(PageNavigationRegistry.GetPageName(page.GetType()));
            if (page == target)
                return true;
            IEnumerable<Page> children = page switch
            {
                NavigationPage n => n.Navigation.NavigationStack,
                TabbedPage t when t.CurrentPage != null => new[] { t.CurrentPage },
                _ => Enumerable.Empty<Page>()
            };
            return children.Any(c => Describe(c, target, parts));
        }

        private static bool IsNamed(Page page, string name) =>
            PageNavigationRegistry.GetPageName(page.GetType()) == name || page.GetType().Name == name;

        private static IEnumerable<object> ViewAndViewModel(Page page)
        {
            yield return page;
            if (page.BindingContext != null && page.BindingContext != page)
                yield return page.BindingContext;
        }

        private static void Invoke<T>(Page page, Action<T> action)
        {
            foreach (var target in ViewAndViewModel(page).OfType<T>().ToList())
                action(target);
        }

        private static void Destroy(Page page)
        {
            foreach (var p in Tree(page).Reverse().ToList())
            {
                if (Destroyed.TryGetValue(p, out _))
                    continue;
                Destroyed.Add(p, null);
                Invoke<IDestructible>(p, d => d.Destroy());
            }
        }

        /// <summary>Keeps IActiveAware.IsActive of pages and their view models in step with the shown tab and navigation page.</summary>
        internal static void Hook(Page page)
        {
            if (Hooked.TryGetValue(page, out _))
                return;
            Hooked.Add(page, null);

            if (page is NavigationPage navigationPage)
            {
                var current = navigationPage.CurrentPage;
                navigationPage.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != nameof(NavigationPage.CurrentPage) || navigationPage.CurrentPage == current)
                        return;
                    SetActive(current, false);
                    current = navigationPage.CurrentPage;
                    SetActive(current, !(navigationPage.Parent is TabbedPage tabs) || tabs.CurrentPage == navigationPage);
                };
            }
            else if (page is TabbedPage tabbedPage)
            {
                var current = tabbedPage.CurrentPage;
                tabbedPage.CurrentPageChanged += (s, e) =>
                {
                    if (tabbedPage.CurrentPage == current)
                        return;
                    SetActive(current, false);
                    current = tabbedPage.CurrentPage;
                    SetActive(current, true);
                };
                tabbedPage.ChildAdded += (s, e) =>
                {
                    if (e.Element is Page child)
                        Hook(child);
                };
                foreach (var child in tabbedPage.Children)
                    Hook(child);
                SetActive(current, true);
            }
        }

        private static void SetActive(Page page, bool isActive)
        {
            if (page is NavigationPage navigationPage)
                page = navigationPage.CurrentPage;
            if (page != null)
                Invoke<IActiveAware>(page, a => a.IsActive = isActive);
        }
    }
}
