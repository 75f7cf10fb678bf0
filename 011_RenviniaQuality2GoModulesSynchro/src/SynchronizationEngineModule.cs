using System.Threading.Tasks;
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
        internal string DatabasePath { get; set; }

        public SynchronizationEngineModule(ILogger logger) : base(logger) { }

        /// <summary>
        /// The database must be initialised before the providers resolve, because their refreshers
        /// start reading it on resolution.
        /// </summary>
        public override async Task OnInitializedAsync(IContainerProvider containerProvider)
        {
            await containerProvider.Resolve<SynchronizationService>().InitializeAsync().ConfigureAwait(false);

            // Force resolve the data providers to start their refreshers
            containerProvider.Resolve<IOrganizationProvider>();
            containerProvider.Resolve<ICollectionProvider>();
            containerProvider.Resolve<ICategoryProvider>();
            containerProvider.Resolve<IDocumentProvider>();

            // The managers start last so their sync subscriptions see initialised data providers.
            containerProvider.Resolve<SyncOrganizationalAffiliationsManager>().Start();
            containerProvider.Resolve<SyncFavoritesManager>().Start();
            containerProvider.Resolve<SyncTasksManager>().Start();
        }
    }
}
