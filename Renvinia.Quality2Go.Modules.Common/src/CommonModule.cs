/*
 * Registers this module's services in the DryIoc container and, once the container is built, hands
 * services to two markup extensions and starts the module's components in a fixed order. Concrete
 * classes are registered as singletons and their interfaces are mapped onto them, so the instance
 * started in OnInitializedAsync is the one consumers get through the interface. OnInitializedAsync
 * awaits the localization source, the environment manager and the app setup accessor one after
 * another, then starts the remaining components without awaiting.
 */
using DryIoc;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Common.Converters;
using Renvinia.Quality2Go.Modules.Common.Resources;
using Renvinia.Quality2Go.Modules.Common.Search;
using Prism.DryIoc;
using Prism.Ioc;
using Serilog;
using System;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class CommonModule : ModuleBase
    {
        public CommonModule(ILogger logger) : base(logger)
        {
        }

        public override async Task OnInitializedAsync(IContainerProvider containerProvider)
        {
            // These are static properties, so every instance of each extension shares the service
            // resolved here.
            CategoryIconExtension.GraphicsProvider = containerProvider.Resolve<IGraphicsProvider>();
            TranslateExtension.Localizer = containerProvider.Resolve<ILocalizer>();

            // Started before the first page asks for a text; it holds the texts stored on disc.
            await containerProvider.Resolve<SyncingLocalizationSource>().StartAsync().ConfigureAwait(false);

            // Initialize environment manager
            var appEnv = containerProvider.GetContainer().Resolve<AppEnvironment?>(IfUnresolved.ReturnDefaultIfNotRegistered);

            // appEnv is null when no AppEnvironment is registered; StartAsync then leaves the
            // stored environment as it is, because only a non-null value can trigger a switch.
            var environmentManager = containerProvider.Resolve<DefaultEnvironmentManager>();
            // Awaited before the setup accessor and syncers start, so any preference clearing done
            // by a start-time environment switch is finished first.
            await environmentManager
                .StartAsync(appEnv)
                .ConfigureAwait(false);

            await containerProvider.Resolve<SyncingAppSetupAccessor>()
                .StartAsync()
                .ConfigureAwait(false);

            // Started synchronously; its work is not awaited here.
            containerProvider.Resolve<PeriodicSyncer>().Start();

            containerProvider.Resolve<AllowSyncBasedOnConnectivityManager>()
                .Start();

            containerProvider.Resolve<SyncAfterEnvironmentSwitchStarter>()
                .Start();

            containerProvider.Resolve<GraphicsProvider>()
                .Start();
        }

        public override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The concrete type is registered so OnInitializedAsync can resolve it, and the
            // mapping below makes IEnvironmentManager return that same singleton.
            containerRegistry
                .GetContainer()
                .Register<DefaultEnvironmentManager>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .RegisterMapping<IEnvironmentManager, DefaultEnvironmentManager>();

            containerRegistry
                .GetContainer()
                .Register<SyncingAppSetupAccessor>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .RegisterMapping<IAppSetupAccessor, SyncingAppSetupAccessor>();

            containerRegistry
                .GetContainer()
                .Register<GraphicsProvider>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .RegisterMapping<IGraphicsProvider, GraphicsProvider>();

            // With no reuse given, DryIoc's default is transient, so each resolve creates a new
            // instance.
            containerRegistry
                .GetContainer()
                .Register<CategoryIconExtension>();

            containerRegistry
                .GetContainer()
                .Register<IUrlProvider, DefaultUrlProvider>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .Register<ISyncCoordinator, DefaultSyncCoordinator>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .Register<ISearchProvider, DefaultSearchProvider>(Reuse.Singleton);

            containerRegistry
                .RegisterSingleton<IBackgroundSyncRunner, DefaultBackgroundSyncRunner>();

            containerRegistry
                .GetContainer()
                .Register<PeriodicSyncer>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .Register<AllowSyncBasedOnConnectivityManager>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .Register<SyncAfterEnvironmentSwitchStarter>(Reuse.Singleton);

            containerRegistry
                .GetContainer()
                .Register<ITagProvider, DefaultTagProvider>(Reuse.Singleton);

            // Adds the module's string resources as a localization source.
            containerRegistry
                .RegisterLocalizationSource(Strings.ResourceManager);

        }
    }
}
