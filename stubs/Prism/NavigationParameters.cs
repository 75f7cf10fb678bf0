// Stand-in for Prism.Navigation (not served by the package registry): parameters, results and the page-aware interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Prism.Navigation
{
    public enum NavigationMode
    {
        Back,
        New
    }

    /// <summary>
    /// Prism's interface inherits these members from IParameters, which also declares
    /// GetValues&lt;T&gt;. This stub leaves GetValues&lt;T&gt; out.
    /// </summary>
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        int Count { get; }

        IEnumerable<string> Keys { get; }

        object this[string key] { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>Case-insensitive keys; values convert to the requested type where they can (strings from query strings).</summary>
    public class NavigationParameters : INavigationParameters
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public NavigationParameters()
        {
        }

        public NavigationParameters(string query)
        {
            foreach (var pair in (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                _values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : null;
            }
        }

        internal NavigationMode Mode { get; set; } = NavigationMode.New;

        public int Count => _values.Count;

        public IEnumerable<string> Keys => _values.Keys;

        public object this[string key]
        {
            get => _values.TryGetValue(key, out var value) ? value : null;
            set => _values[key] = value;
        }

        /// <summary>
        /// Adding a key that is already present replaces its value here. Prism's parameters store
        /// each added pair in a list, so there the earlier entry stays.
        /// </summary>
        public void Add(string key, object value) => _values[key] = value;

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public T GetValue<T>(string key) => TryGetValue<T>(key, out var value) ? value : default;

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            return _values.TryGetValue(key, out var raw) && TryConvert(raw, out value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() =>
            _values.Count == 0 ? "" : "?" + string.Join("&", _values.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value?.ToString() ?? "")}"));

        internal NavigationParameters With(INavigationParameters other, NavigationMode mode)
        {
            var result = new NavigationParameters { Mode = mode };
            foreach (var pair in this)
                result._values[pair.Key] = pair.Value;
            if (other != null)
            {
                foreach (var pair in other)
                    result._values[pair.Key] = pair.Value;
            }

            return result;
        }

        private static bool TryConvert<T>(object raw, out T value)
        {
            value = default;
            if (raw is T typed)
            {
                value = typed;
                return true;
            }

            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (raw == null)
                return !typeof(T).IsValueType || target != typeof(T);

            try
            {
                object converted =
                    target.IsEnum ? (raw is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, raw))
                    : target == typeof(Guid) ? Guid.Parse(raw.ToString())
                    : raw is IConvertible && typeof(IConvertible).IsAssignableFrom(target) ? Convert.ChangeType(raw, target, CultureInfo.InvariantCulture)
                    : null;
                if (converted == null)
                    return false;
                value = (T)converted;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }
    }

    public static class NavigationParametersExtensions
    {
        /// <summary>
        /// Parameters of any other INavigationParameters type, or null, give New here. Prism
        /// instead throws when the parameters carry no navigation mode.
        /// </summary>
        public static NavigationMode GetNavigationMode(this INavigationParameters parameters) =>
            (parameters as NavigationParameters)?.Mode ?? NavigationMode.New;
    }

    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }
    }

    public class NavigationResult : INavigationResult
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }

    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }

    public interface IInitializeAsync
    {
        Task InitializeAsync(INavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware
    {
    }

    public interface IConfirmNavigation
    {
        bool CanNavigate(INavigationParameters parameters);
    }

    public interface IConfirmNavigationAsync
    {
        Task<bool> CanNavigateAsync(INavigationParameters parameters);
    }

    public interface IDestructible
    {
        void Destroy();
    }

    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters = null);
    }

    public static class NavigationServiceExtensions
    {
        public static Task<INavigationResult> NavigateAsync(this INavigationService navigationService, string name, params (string Key, object Value)[] parameters)
        {
            var navigationParameters = new NavigationParameters();
            foreach (var (key, value) in parameters)
                navigationParameters.Add(key, value);
            return navigationService.NavigateAsync(name, navigationParameters);
        }

        /// <summary>The path of page names from the application's main page down to this service's page, e.g. "/RootPage/MainPage/NavigationPage/SettingsPage".</summary>
        public static string GetNavigationUriPath(this INavigationService navigationService) =>
            PageNavigationService.GetPath((navigationService as Common.IPageAware)?.Page);
    }

    /// <summary>Names registered with RegisterForNavigation and their view types.</summary>
    public static class PageNavigationRegistry
    {
        private static readonly Dictionary<string, Type> Pages = new Dictionary<string, Type>();

        public static void Register(string name, Type viewType)
        {
            lock (Pages)
                Pages[name] = viewType;
        }

        public static Type GetPageType(string name)
        {
            lock (Pages)
                return Pages.TryGetValue(name, out var type) ? type : null;
        }

        public static string GetPageName(Type viewType)
        {
            lock (Pages)
                return Pages.FirstOrDefault(p => p.Value == viewType).Key ?? viewType.Name;
        }
    }
}
