/*
 * Registers the profile module's services with the DryIoc container and, on initialization, starts
 * them one after another. Most services are singletons, and several interfaces are mapped onto one
 * registered singleton so they share an instance. Each StartAsync is awaited before the next one
 * begins, and the FavoriteButton view's static profile service is set before any of them run.
 */
using System;
using System.Threading.Tasks;
using DryIoc;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Prism.DryIoc;
using Prism.Ioc;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    public class ProfileModule : ModuleBase
    {
        public ProfileModule(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Every syncer and persister resolved here is a singleton, so these calls start the same
        /// instances other code receives. Running this twice would make
        /// SearchProfilePersister.StartAsync throw, since it refuses a second start.
        /// </summary>
        public override async Task OnInitializedAsync(IContainerProvider containerProvider)
        {
            Views.FavoriteButton.ProfileService = containerProvider.Resolve<IProfileService>();
            containerProvider.Resolve<DefaultProfileService>().Start();
            await containerProvider.Resolve<PersistingFavoritesSyncer>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<PersistingTasksSyncer>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<CloudFavoritesSyncer>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<CloudTasksSyncer>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<OrganizationalAffiliationsPersister>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<SearchProfilePersister>().StartAsync().ConfigureAwait(false);
            await containerProvider.Resolve<PrivateNotesSyncer>().StartAsync().ConfigureAwait(false);
        }

        public override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var container = containerRegistry.GetContainer();

            containerRegistry.RegisterSingleton<IFavoritesManager, InMemoryFavoritesManager>();
            containerRegistry.RegisterSingleton<InMemoryTasksManager>();
            // Both mappings point at the single InMemoryTasksManager registration, so
            // ITasksManager and IInternalTasksManager resolve to the same instance.
            container.RegisterMapping<ITasksManager, InMemoryTasksManager>();
            container.RegisterMapping<IInternalTasksManager, InMemoryTasksManager>();
            containerRegistry.RegisterSingleton<IPrivateNotesManager, PrivateNotesManager>();
            // Register followed by RegisterAdditional keeps both synchronizers registered for the
            // same interface instead of the second replacing the first; neither is a singleton.
            containerRegistry.Register<ITaskResultSynchronizer, ApproveTaskResultSynchronizer>();
            containerRegistry.RegisterAdditional<ITaskResultSynchronizer, SignForDocumentTaskResultSynchronizer>();
            containerRegistry.Register<ITaskResultSyncFactory, TaskResultSyncFactory>();
            containerRegistry.RegisterSingleton<DefaultProfileService>();
            // IProfileService resolves to the same DefaultProfileService singleton that
            // OnInitializedAsync starts.
            container.RegisterMapping<IProfileService, DefaultProfileService>();
            containerRegistry.RegisterSingleton<PersistingFavoritesSyncer>();
            containerRegistry.RegisterSingleton<PersistingTasksSyncer>();
            containerRegistry.RegisterSingleton<CloudFavoritesSyncer>();
            containerRegistry.RegisterSingleton<CloudTasksSyncer>();
            containerRegistry.RegisterSingleton<OrganizationalAffiliationsPersister>();
            containerRegistry.RegisterSingleton<SearchProfilePersister>();
            containerRegistry.RegisterSingleton<PrivateNotesSyncer>();
        }
    }
}
