// Stand-in for Prism.Forms' PrismApplicationBase and Prism.DryIoc.Forms' PrismApplication (not served by the package registry).
using System;
using System.Linq;
using DryIoc;
using Prism.Ioc;
using Prism.Logging;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism
{
    /// <summary>
    /// Start-up order: view model locator, container, required types, platform types, app types,
    /// module catalog, modules (all RegisterTypes, then each OnInitialized), then OnInitialized.
    /// </summary>
    public abstract class PrismApplicationBase : Application
    {
        private readonly IPlatformInitializer _platformInitializer;
        private IContainerExtension _containerExtension;

        protected PrismApplicationBase() : this(null)
        {
        }

        protected PrismApplicationBase(IPlatformInitializer platformInitializer)
        {
            _platformInitializer = platformInitializer;
            ConfigureViewModelLocator();
            Initialize();
            OnInitialized();
        }

        public IContainerProvider Container => _containerExtension;

        public INavigationService NavigationService { get; protected set; }

        protected virtual void ConfigureViewModelLocator()
        {
            // The view model gets a navigation service bound to its own page.
            ViewModelLocationProvider.SetDefaultViewModelFactory((view, type) =>
                view is Element element
                    ? Container.Resolve(type, (typeof(INavigationService), PageNavigationService.For(element)))
                    : Container.Resolve(type));
        }

        protected virtual void Initialize()
        {
            ContainerLocator.SetContainerExtension(CreateContainerExtension);
            _containerExtension = ContainerLocator.Current;
            RegisterRequiredTypes(_containerExtension);
            _platformInitializer?.RegisterTypes(_containerExtension);
            RegisterTypes(_containerExtension);
            _containerExtension.FinalizeExtension();
            ConfigureModuleCatalog(Container.Resolve<IModuleCatalog>());
            NavigationService = Container.Resolve<INavigationService>();
            InitializeModules();
        }

        protected abstract IContainerExtension CreateContainerExtension();

        /// <summary>
        /// Prism also registers other services here, such as IEventAggregator and
        /// IPageDialogService. This stub registers only the types listed below.
        /// </summary>
        protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance<IContainerExtension>(_containerExtension);
            containerRegistry.RegisterInstance<IContainerProvider>(_containerExtension);
            containerRegistry.RegisterInstance<IContainerRegistry>(_containerExtension);
            containerRegistry.RegisterSingleton<ILoggerFacade, DebugLogger>();
            containerRegistry.RegisterSingleton<IModuleCatalog, ModuleCatalog>();
            containerRegistry.RegisterSingleton<IModuleManager, ModuleManager>();
            containerRegistry.Register<INavigationService, PageNavigationService>();
            containerRegistry.RegisterForNavigation<NavigationPage>();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected virtual void InitializeModules()
        {
            if (Container.Resolve<IModuleCatalog>().Modules.Any())
                Container.Resolve<IModuleManager>().Run();
        }

        protected abstract void OnInitialized();
    }
}

namespace Prism.DryIoc
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication() : this(null)
        {
        }

        protected PrismApplication(IPlatformInitializer initializer) : base(initializer)
        {
        }

        /// <summary>Prism's container rules: a plain registration replaces the previous one, and unregistered classes are built on demand.</summary>
        protected virtual Rules CreateContainerRules() =>
            Rules.Default.WithDefaultIfAlreadyRegistered(IfAlreadyRegistered.Replace).WithConcreteTypeDynamicRegistrations();

        protected override IContainerExtension CreateContainerExtension() =>
            new DryIocContainerExtension(new global::DryIoc.Container(CreateContainerRules()));
    }
}
