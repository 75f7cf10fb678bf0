using System.Globalization;
using System.Resources;
using Prism.Ioc;

namespace Renvinia.Quality2Go.Common.Localization
{
    public static class LocalizationContainerExtensions
    {
        /// <summary>
        /// Adds the texts of a resx file beside the sources already registered.
        /// </summary>
        public static void RegisterLocalizationSource(this IContainerRegistry containerRegistry, ResourceManager resourceManager) =>
            containerRegistry.RegisterAdditionalInstance<ILocalizationSource>(new ResourceManagerLocalizationSource(resourceManager));

        /// <summary>
        /// Returns null for a missing key, so Localizer moves on to the next source.
        /// </summary>
        private sealed class ResourceManagerLocalizationSource : ILocalizationSource
        {
            private readonly ResourceManager _resourceManager;

            public ResourceManagerLocalizationSource(ResourceManager resourceManager) => _resourceManager = resourceManager;

            /// <summary>
            /// Resource fallback applies: a culture without the key falls back to the neutral
            /// resources before null is returned.
            /// </summary>
            public string GetString(string key, CultureInfo cultureInfo) => _resourceManager.GetString(key, cultureInfo);
        }
    }
}
