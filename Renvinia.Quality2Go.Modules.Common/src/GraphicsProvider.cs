/*
 * Keeps the graphics setup (categories, templates and publisher levels) in three keyed caches and
 * stores a category icon as a PNG file next to a saved JSON copy of that setup. Start loads the
 * saved JSON and asks the backend only if nothing usable was read; an environment switch deletes
 * the JSON and syncs again, and sync requests from the coordinator also trigger a sync. A
 * replaying boolean subject marks loading in progress, and the getters wait for it to turn false
 * once their argument passes the early checks. A backend sync updates icon files by diffing
 * against the current cache, saves the JSON and only then replaces the cache contents, so the diff
 * always compares old against new.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Tags;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common
{
    /// <summary>
    /// Dispose tears down the two event subscriptions and the HttpClient, which are all added to
    /// the CompositeDisposable in the constructor.
    /// </summary>
    public class GraphicsProvider : IGraphicsProvider, IDisposable
    {
        public const string LastLoadTimeKey = "LastLoadTime";
        /// <summary>
        /// Categories are equal when their CategoryId matches ignoring case, and a null ID hashes
        /// like an empty string; EditDiff and the icon diff both use this equality.
        /// </summary>
        private static readonly IEqualityComparer<IGraphicsCategory> _comparerCategory
            = new LambdaEqualityComparer<IGraphicsCategory>((x, y) => StringComparer.OrdinalIgnoreCase.Equals(x.CategoryId, y.CategoryId), category => StringComparer.OrdinalIgnoreCase.GetHashCode(category.CategoryId ?? ""));

        /// <summary>
        /// Publisher levels are equal when their Level matches, so two items with the same level
        /// count as one.
        /// </summary>
        private static readonly IEqualityComparer<IGraphicsPublisherLevel> _comparerPublisherLevel
            = new LambdaEqualityComparer<IGraphicsPublisherLevel>((x, y) => x.Level == y.Level, category => category.Level.GetHashCode());

        private static readonly IEqualityComparer<IGraphicsTemplate> _comparerTemplate
            = new LambdaEqualityComparer<IGraphicsTemplate>((x, y) => StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name), category => StringComparer.OrdinalIgnoreCase.GetHashCode(category.Name ?? ""));

        private static readonly string _defaultSettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "graphics");
        /// <summary>
        /// The key is the lower-cased CategoryId with null mapped to an empty string, so "Roads"
        /// and "ROADS" share the key "roads"; lookups lower-case their input to match.
        /// </summary>
        private readonly SourceCache<IGraphicsCategory, string> _categories = new SourceCache<IGraphicsCategory, string>(c => (c.CategoryId ?? "").ToLowerInvariant());
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly ILogger _logger;
        private readonly SourceCache<IGraphicsPublisherLevel, PublisherLevel> _publisherLevels = new SourceCache<IGraphicsPublisherLevel, PublisherLevel>(l => l.Level);
        private readonly string _pathAndFileNamePrefix;
        private readonly SourceCache<IGraphicsTemplate, string> _templates = new SourceCache<IGraphicsTemplate, string>(t => (t.Name ?? "").ToLowerInvariant());
        private readonly IScopedPreferences _preferences;
        private readonly IUrlProvider _urlProvider;
        /// <summary>
        /// True means loading; it starts true so getters wait until Start or a sync pushes false,
        /// and as a BehaviorSubject it hands its latest value to each new subscriber.
        /// </summary>
        private readonly ISubject<bool> _waitForLoad = new BehaviorSubject<bool>(true);
        /// <summary>
        /// With the default prefix this is "&lt;LocalApplicationData&gt;/graphics.json"; icons use
        /// the same prefix with ".&lt;CategoryId&gt;.png".
        /// </summary>
        internal string FileName => GetFileName();

        public GraphicsProvider(IPreferences preferences, ILogger logger, IUrlProvider urlProvider, IEnvironmentManager environmentManager, ISyncCoordinator syncCoordinator, string? pathAndFileNamePrefix = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            // A null, empty or whitespace-only prefix falls back to the default path.
            _pathAndFileNamePrefix = !string.IsNullOrWhiteSpace(pathAndFileNamePrefix)
                ? pathAndFileNamePrefix!
                : _defaultSettingsFilePath;
            _httpClient.DisposeWith(_disposables);

            environmentManager.ConnectSwitchingEnvironment()
                .DoAsync(async e =>
                {
                    try
                    {
                        await SwitchEnvironmentAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Already logged by SwitchEnvironmentAsync; kept here so the subscription
                        // stays alive for later switches.
                    }
                    finally
                    {
                        e.ReportHandlerCompleted();
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);

            syncCoordinator.ConnectPerformSync()
                .SelectAndSwitch(s => s.WhenShouldStart())
                .DoAsync(async progressReporter =>
                {
                    using (progressReporter)
                    {
                        await SyncFromBackendAsync().ConfigureAwait(false);
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// CompositeDisposable ignores repeated Dispose calls, so disposing twice does nothing
        /// more.
        /// </summary>
        public void Dispose() => _disposables?.Dispose();


        public async Task<IReadOnlyCollection<IGraphicsCategory>> GetAllCategoriesAsync()
        {
            await WhenLoadedAsync().ConfigureAwait(false);
            // Returns a snapshot, so later EditDiff calls on the cache do not change a list
            // already handed out.
            return _categories.Items.ToImmutableList();
        }

        public async Task<Xamarin.Forms.ImageSource?> GetCategoryIconAsync(string categoryId)
        {
            if (string.IsNullOrWhiteSpace(categoryId))
            {
                return null;
            }
            await WhenLoadedAsync().ConfigureAwait(false);

            // The lower-cased ID matches the cache key; an unknown ID yields null through
            // ValueOrDefault.
            var category = _categories.Lookup(categoryId.ToLowerInvariant()).ValueOrDefault();
            if (category == null)
            {
                return null;
            }

            // The file exists only if an earlier download for this category succeeded; a missing
            // file is logged and gives null rather than an image.
            var imgPath = GetIconFileName(category);
            if (!File.Exists(imgPath))
            {
                _logger.Warning("Resolved file name ({FileName}) for category ID {CategoryId} that does not exist.", imgPath, categoryId);
                return null;
            }

            return Xamarin.Forms.ImageSource.FromFile(imgPath);
        }

        public async Task<IGraphicsPublisherLevel> GetPublisherLevelAsync(PublisherLevel publisherLevel)
        {
            // An undefined enum value returns the empty instance at once, without waiting for
            // loading to finish.
            if (!publisherLevel.IsValueDefined())
            {
                return EmptyGraphicsPublisherLevel.Instance;
            }
            await WhenLoadedAsync().ConfigureAwait(false);

            return _publisherLevels.Lookup(publisherLevel).ValueOr(() => EmptyGraphicsPublisherLevel.Instance);
        }

        public async Task<IGraphicsTemplate> GetTemplateAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return EmptyGraphicsTemplate.Instance;
            }

            await WhenLoadedAsync().ConfigureAwait(false);

            return _templates.Lookup(name.ToLowerInvariant()).ValueOr(() => EmptyGraphicsTemplate.Instance);
        }

        /// <summary>
        /// Exceptions are caught and logged here, since nothing can observe an async void method.
        /// The closing OnNext(false) releases waiting getters even when loading fails or the file
        /// path succeeds without a sync.
        /// </summary>
        public async void Start()
        {
            try
            {
                var loadedFromFile = await LoadFromFileAsync().ConfigureAwait(false);
                if (!loadedFromFile)
                {
                    await SyncFromBackendAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception starting graphics provider: {Message}", ex.Message);
            }

            _waitForLoad.OnNext(false);
        }

        /// <summary>
        /// Prefix "/x/graphics" and CategoryId "Abc" give "/x/graphics.Abc.png"; the ID keeps its
        /// case here, unlike the cache key, and a null category gives "/x/graphics..png".
        /// </summary>
        internal string GetIconFileName(IGraphicsCategory category) => _pathAndFileNamePrefix + "." + category?.CategoryId + ".png";

        private async Task DeleteCategoryIcon(IGraphicsCategory category) => await DeleteFile(GetIconFileName(category)).ConfigureAwait(false);

        private async Task DeleteFile(string fileName)
        {
            // While retries is 0 to 4 the filtered catch swallows the error and tries again at
            // once, so there are up to six attempts; the sixth failure is logged and the loop
            // ends.
            for (var retries = 0; ; retries++)
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
                catch (Exception) when (retries < 5)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "An error occurred while deleting local file: {fileName}", fileName);
                }
                break;
            }
        }

        private async Task DownloadCategoryIcon(IGraphicsCategory category)
        {
            try
            {
                // Download and save errors are logged and swallowed, so one failing icon does not
                // stop the remaining categories.
                var stream = await _httpClient.GetStreamAsync(category.IconUrl).ConfigureAwait(false);
                await SaveCategoryIcon(category, stream).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Couldn't download icon for category {category} from {url}", category.Name, category.IconUrl);
            }
        }

        private void ExposeValues(GraphicsSetupDto data)
        {
            // Each item goes to the cache for its Type, compared ignoring case; EditDiff removes
            // keys absent from the new set, so items of other types are dropped from all three
            // caches.
            _categories.EditDiff(data.Data.Where(item => StringComparer.OrdinalIgnoreCase.Equals(item.Type, "Category")), _comparerCategory);
            _templates.EditDiff(data.Data.Where(item => StringComparer.OrdinalIgnoreCase.Equals(item.Type, "Template")), _comparerTemplate);
            _publisherLevels.EditDiff(data.Data.Where(item => StringComparer.OrdinalIgnoreCase.Equals(item.Type, "PubLevel")), _comparerPublisherLevel);
        }

        private string GetFileName() => _pathAndFileNamePrefix + ".json";

        /// <summary>
        /// Returns false when the file is missing, unreadable or empty, and read errors are logged
        /// only at debug level. A deserialization error is not caught here and reaches Start's
        /// catch, which logs it and does not sync from the backend.
        /// </summary>
        private async Task<bool> LoadFromFileAsync()
        {
            string? json = null;
            try
            {
                if (File.Exists(FileName))
                {
                    json = await File.ReadAllTextAsync(FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Couldn't read app config metadata from disc: " + ex.Message);
            }

            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            var data = Json.Deserialize<GraphicsSetupDto>(json!);
            ExposeValues(data);
            _logger.Information("Graphics setup loaded from disc");

            return true;
        }

        private async Task SaveCategoryIcon(IGraphicsCategory category, Stream iconStream)
        {
            // Same retry scheme as DeleteFile: up to six attempts with no delay, and File.Create
            // truncates any partly written file on each attempt.
            for (var retries = 0; ; retries++)
            {
                try
                {
                    var iconFile = GetIconFileName(category);
                    await using var writer = File.Create(iconFile);
                    await iconStream.CopyToAsync(writer).ConfigureAwait(false);
                }
                catch (Exception) when (retries < 5)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "An error occurred while deleting local file icon");
                }
                break;
            }
        }

        private async Task SaveToFile(GraphicsSetupDto data)
        {
            // Same retry scheme as DeleteFile; the data is serialized again on each attempt.
            for (var retries = 0; ; retries++)
            {
                try
                {
                    var json = Json.Serialize(data);
                    await File.WriteAllTextAsync(FileName, json);
                    _logger.Information("Graphics setup saved");
                }
                catch (Exception) when (retries < 5)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "An error occurred while saving graphics setup to local storage");
                }
                break;
            }
        }

        private async Task SwitchEnvironmentAsync()
        {
            // Getters wait while the switch runs; the saved JSON is deleted first so the old
            // environment's setup cannot be loaded from disk by a later Start if this sync fails.
            _waitForLoad.OnNext(true);

            await DeleteFile(GetFileName()).ConfigureAwait(false);
            try
            {
                await SyncFromBackendAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Exception occurred while switching environment");
                // Rethrown after logging; the constructor's switch handler swallows it so later
                // switches are still handled.
                throw;
            }
        }
        /// <summary>
        /// A failed download, a failed parse or Success set to false returns early and leaves
        /// caches, icons, saved file and LastLoadTime unchanged; the finally releases waiting
        /// getters on every path, including an exception from the URL provider.
        /// </summary>
        private async Task SyncFromBackendAsync()
        {
            _waitForLoad.OnNext(true);
            try
            {
                var graphicsSetupUrl = await _urlProvider.GetAsync(BaseEndpoint.Graphics, "GetAppConfigMetadata").ConfigureAwait(false);
                GraphicsSetupDto graphicsSetup;
                try
                {
                    var content = await _httpClient.GetStringAsync(graphicsSetupUrl).ConfigureAwait(false);
                    graphicsSetup = Json.Deserialize<GraphicsSetupDto>(content);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Couldn't download graphics setup from {url}", graphicsSetupUrl);
                    return;
                }

                if (!graphicsSetup.Success)
                {
                    return;
                }

                // Icons must be updated before ExposeValues, because the diff reads the current
                // cache as the existing list; after the swap every category would count as
                // unchanged and no icon would be downloaded or deleted.
                await UpdateIcons(graphicsSetup).ConfigureAwait(false);

                await SaveToFile(graphicsSetup).ConfigureAwait(false);
                ExposeValues(graphicsSetup);

                _preferences.Set(LastLoadTimeKey, DateTime.Now);
            }
            finally
            {
                _waitForLoad.OnNext(false);
            }
        }

        /// <summary>
        /// Example: existing a(M1) and b(M1), new b(M2) and c: a's icon is deleted, then c and b
        /// are downloaded. An unchanged category keeps its icon file as it is, even if that file is
        /// missing.
        /// </summary>
        private async Task UpdateExistingIcons(IReadOnlyCollection<IGraphicsCategory> newCategoryList)
        {
            var existingCategories = _categories.Items.ToImmutableList();
            var categoriesToDelete =
                existingCategories.Except(newCategoryList, _comparerCategory).ToArray();
            var categoriesToAdd =
                newCategoryList.Except(existingCategories, _comparerCategory).ToArray();
            var categoriesToUpdate =
                newCategoryList.Join(existingCategories, c => c, c => c, (newCategory, existingCategory) => (newCategory, existingCategory), _comparerCategory)
                    .Where(c => c.newCategory.Modified != c.existingCategory.Modified)
                    .Select(c => c.newCategory)
                    .ToArray();

            foreach (var category in categoriesToDelete)
            {
                await DeleteCategoryIcon(category).ConfigureAwait(false);
            }

            foreach (var category in categoriesToAdd.Concat(categoriesToUpdate))
            {
                await DownloadCategoryIcon(category).ConfigureAwait(false);
            }
        }

        private async Task UpdateIcons(GraphicsSetupDto? data)
        {
            // Null setup or data is logged and no icon work is done.
            if (data?.Data == null)
            {
                _logger.Error("No data found so no icons could be synchronized");
                return;
            }

            // The cast works because every item is a GraphicsSetupItem, which implements
            // IGraphicsCategory.
            var newCategoryList = data.Data.Where(item => StringComparer.OrdinalIgnoreCase.Equals(item.Type, "Category"))
                .Cast<IGraphicsCategory>()
                .ToList();
            await UpdateExistingIcons(newCategoryList).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes at once if loading is already done, since the subject replays its latest
        /// value; while the flag stays true the task stays pending.
        /// </summary>
        private Task WhenLoadedAsync() => _waitForLoad.Where(v => !v).FirstAsync().ToTask();

        /// <summary>
        /// Shape of both the backend response and the saved JSON file.
        /// </summary>
        public class GraphicsSetupDto
        {
            public GraphicsSetupItem[]? Data { get; set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// One item type serves as category, template and publisher level, chosen by Type; the
        /// explicit interface members give defaults for missing fields.
        /// </summary>
        public class GraphicsSetupItem : IGraphicsCategory, IGraphicsTemplate, IGraphicsPublisherLevel
        {
            public string? Abbreviation { get; set; }

            private IReadOnlyCollection<FontStyle>? _attributeText;
            [JsonConverter(typeof(AttributeTextJsonConverter))]
            public IReadOnlyCollection<FontStyle> AttributeText
            {
                // A missing or null attribute list reads as empty.
                get => _attributeText ?? ImmutableList<FontStyle>.Empty;
                set => _attributeText = value;
            }
            public string? CategoryId { get; set; }
            public string? ColorCodeTag { get; set; }
            public string? ColorCodeText { get; set; }

            /// <summary>
            /// JsonIgnore keeps the Uri form out of JSON; only the string IconUrl is read and
            /// written.
            /// </summary>
            [JsonIgnore]
            Uri? IGraphicsCategory.IconUrl => _iconUrl;

            private Uri? _iconUrl;
            public string? IconUrl
            {
                get => _iconUrl?.ToString();
                // A value that is not an absolute URI, such as "icons/a.png", is ignored and the
                // previous value stays, which is null on a freshly read item.
                set
                {
                    if (Uri.TryCreate(value, UriKind.Absolute, out var iconUrl))
                    {
                        _iconUrl = iconUrl;
                    }
                }
            }

            [JsonIgnore]
            PublisherLevel IGraphicsPublisherLevel.Level => Level ?? PublisherLevel.None;
            public PublisherLevel? Level { get; set; }
            public DateTime Modified { get; set; }
            public string? Name { get; set; }

            [JsonIgnore]
            int IGraphicsTemplate.Order => Order ?? int.MaxValue;

            [JsonIgnore]
            int IGraphicsPublisherLevel.Order => Order ?? int.MaxValue;

            public int? Order { get; set; }
            public string? Type { get; set; }

            public class AttributeTextJsonConverter : JsonConverter<IReadOnlyCollection<FontStyle>>
            {
                public override IReadOnlyCollection<FontStyle>? ReadJson(JsonReader reader, Type objectType, IReadOnlyCollection<FontStyle>? existingValue, bool hasExistingValue, JsonSerializer serializer)
                {
                    // Style names that do not parse as FontStyle are dropped, so ["Bold", "Foo"]
                    // gives [Bold]; a JSON null returns null, which the getter turns into an empty
                    // list.
                    var data = serializer.Deserialize<List<string>>(reader);
                    if (data is null)
                    {
                        return null;
                    }
                    var converted = data.Select(s => Enum.TryParse<FontStyle>(s, out var fontStyle) ? fontStyle : (FontStyle?)null).Where(fs => fs.HasValue).Select(fs => fs!.Value).ToList();

                    return converted;
                }

                /// <summary>
                /// Writes the enum names as strings, and a null collection as an empty array.
                /// </summary>
                public override void WriteJson(JsonWriter writer, IReadOnlyCollection<FontStyle>? value, JsonSerializer serializer) => serializer.Serialize(writer, value?.Select(s => s.ToString()) ?? new List<string>());
            }
        }
    }
}
