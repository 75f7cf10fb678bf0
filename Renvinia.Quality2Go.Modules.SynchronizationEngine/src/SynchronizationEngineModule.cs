/*
 * Registers the synchronization engine's services in the DryIoc container and starts them once the
 * module is initialized. RegisterTypes sets up the SQLite database, the data provider, the sync
 * service and the sync-based providers. OnInitializedAsync first initializes the sync service,
 * then resolves the providers, and finally starts the three sync managers.
 */
using System.Net.Http;
using System.Threading.Tasks;
using DryIoc;
using Prism.DryIoc;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.Resources;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Ioc;
using Serilog;
using ICollectionProvider = Renvinia.Quality2Go.Contracts.Documents.ICollectionProvider;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    public class SynchronizationEngineModule : ModuleBase
    {
        /// <summary>
        /// Read by the database delegate when the database is first resolved, not at registration,
        /// so it must be set before then; the singleton keeps the value read at that point.
        /// </summary>
        internal string DatabasePath { get; set; }

        public SynchronizationEngineModule(ILogger logger) : base(logger) { }

        /// <summary>
        /// The database, the sync service and the providers are single instances; each provider
        /// is resolved under every interface it serves.
        /// </summary>
        public override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var container = containerRegistry.GetContainer();

            containerRegistry.RegisterLocalizationSource(Strings.ResourceManager);
            // Built through a delegate so it can receive both the logger and DatabasePath; the
            // singleton reuse creates it once, on first resolve.
            container.RegisterDelegate(r => new System.SqliteDatabase(r.Resolve<ILogger>(), DatabasePath), Reuse.Singleton);
            containerRegistry.RegisterSingleton<DataProvider>();
            // The delegate asks the login service for its wrapped message handler whenever this
            // registration is resolved.
            container.RegisterDelegate(r => r.Resolve<ILoginService>().WrapHttpMessageHandler());
            containerRegistry.RegisterSingleton<SynchronizationService>();
            containerRegistry.RegisterSingleton<IHtmlProcessor, LocalAdditionsHtmlProcessor>();
            containerRegistry.RegisterSingleton<IHtmlProcessorManager, DefaultHtmlProcessorManager>();
            containerRegistry.RegisterSingleton<SyncBasedOrganizationProvider>();
            container.RegisterMapping<IOrganizationProvider, SyncBasedOrganizationProvider>();
            container.RegisterMapping<ISyncOrganizationProvider, SyncBasedOrganizationProvider>();
            containerRegistry.RegisterSingleton<SyncBasedCollectionAndCategoryProvider>();
            container.RegisterMapping<ICollectionProvider, SyncBasedCollectionAndCategoryProvider>();
            container.RegisterMapping<ICategoryProvider, SyncBasedCollectionAndCategoryProvider>();
            containerRegistry.RegisterSingleton<SyncBasedDocumentProvider>();
            container.RegisterMapping<IDocumentProvider, SyncBasedDocumentProvider>();
            container.RegisterMapping<ISyncDocumentProvider, SyncBasedDocumentProvider>();
            containerRegistry.RegisterSingleton<SyncOrganizationalAffiliationsManager>();
            containerRegistry.RegisterSingleton<SyncFavoritesManager>();
            containerRegistry.RegisterSingleton<SyncTasksManager>();
        }

        public override async Task OnInitializedAsync(IContainerProvider containerProvider)
        {
            // Runs first, so the database is initialized, with sync times reset after a new
            // database, before any provider or manager is resolved.
            await containerProvider.Resolve<SynchronizationService>().InitializeAsync().ConfigureAwait(false);

            // Force resolve the data providers to start their refreshers
            containerProvider.Resolve<IOrganizationProvider>();
            containerProvider.Resolve<ICollectionProvider>();
            containerProvider.Resolve<ICategoryProvider>();
            containerProvider.Resolve<IDocumentProvider>();

            // Managers start last, after the providers they depend on exist; SyncFavoritesManager,
            // for one, takes the document and collection providers in its constructor.
            containerProvider.Resolve<SyncOrganizationalAffiliationsManager>().Start();
            containerProvider.Resolve<SyncFavoritesManager>().Start();
            containerProvider.Resolve<SyncTasksManager>().Start();
        }
    }
}
