using System;
using DryIoc;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Logging;
using Prism.Modularity;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.MobileApp.Coordinators;
using Renvinia.Quality2Go.MobileApp.Helpers;
using Renvinia.Quality2Go.MobileApp.Resources;
using Renvinia.Quality2Go.MobileApp.Views;
using Renvinia.Quality2Go.MobileApp.Views.Settings;
using Renvinia.Quality2Go.Modules.Common;
using Renvinia.Quality2Go.Modules.Documents;
using Renvinia.Quality2Go.Modules.Documents.Views;
using Renvinia.Quality2Go.Modules.Login;
using Renvinia.Quality2Go.Modules.Login.Views;
using Renvinia.Quality2Go.Modules.Profile;
using Renvinia.Quality2Go.Modules.SynchronizationEngine;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp
{
    /// <summary>
    /// The app: registers its services, pages and modules, then hands over to BootstrapCoordinator.
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// ConfigureLogging hands back the same initializer, which lets it run in the
        /// base-constructor argument, ahead of PrismApplication's own setup.
        /// </summary>
        public App(IExtendedPlatformInitializer platformInitializer) : base(ConfigureLogging(platformInitializer))
        {
        }

        /// <summary>
        /// Runs before the container is built, so every service gets the configured logger.
        /// </summary>
        private static IExtendedPlatformInitializer ConfigureLogging(IExtendedPlatformInitializer platformInitializer)
        {
            // The login enricher is added before the platform settings, so every platform's logger
            // carries it.
            Log.Logger = platformInitializer.ConfigureLogging(new LoggerConfiguration().Enrich.With<LoginEnricher>()).CreateLogger();
            return platformInitializer;
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var container = containerRegistry.GetContainer();

            // Registered as instances, so the container hands out the logger created above rather
            // than building new ones.
            containerRegistry.RegisterInstance<ILogger>(Log.Logger);
            containerRegistry.RegisterInstance<ILoggerFacade>(new SerilogLoggerFacade(Log.Logger));
            containerRegistry.RegisterInstance<IPreferences>(new WithFallbackPreferences(new XamarinEssentialsPreferences(), AppConfigPreferences.Instance));
            // IScopedPreferences resolves to the IPreferences instance above, not to a separate
            // one.
            container.RegisterMapping<IScopedPreferences, IPreferences>();
            containerRegistry.RegisterSingleton<ISecureStorage, XamarinEssentialsSecureStorage>();
            containerRegistry.RegisterSingleton<IConnectivity, XamarinEssentialsConnectivity>();

            // The synced texts come first, so they win over the texts built into the app.
            containerRegistry.RegisterSingleton<SyncingLocalizationSource>();
            // AppendNotKeyed adds this as another ILocalizationSource instead of replacing one, so
            // both sources are resolved together.
            container.RegisterMapping<ILocalizationSource, SyncingLocalizationSource>(IfAlreadyRegistered.AppendNotKeyed);
            containerRegistry.RegisterLocalizationSource(Strings.ResourceManager);
            containerRegistry.RegisterSingleton<ILocalizer, Localizer>();

            // Resolves from the container only when called, so coordinators are created on first
            // request; a type that is not a coordinator throws InvalidCastException.
            containerRegistry.RegisterInstance<Func<Type, ICoordinator>>(type => (ICoordinator)Container.Resolve(type));
            containerRegistry.RegisterSingleton<ICoordinatorResolver, DefaultCoordinatorResolver>();
            containerRegistry.RegisterSingleton<BootstrapCoordinator>();
            containerRegistry.RegisterCoordinator<LoginPageCoordinator, LoginPage>();
            containerRegistry.RegisterCoordinator<StartWithoutLoginPageCoordinator, StartWithoutLoginPage>();
            containerRegistry.RegisterCoordinator<TaskActionPageCoordinator, TaskActionPage>();

            containerRegistry.RegisterForNavigation<RootPage>();
            containerRegistry.RegisterForNavigation<MainPage>();
            containerRegistry.RegisterForNavigation<LoginPage>();
            containerRegistry.RegisterForNavigation<ForgotPasswordPage>();
            containerRegistry.RegisterForNavigation<StartWithoutLoginPage>();
            containerRegistry.RegisterForNavigation<ClosedAppVersionPage>();
            containerRegistry.RegisterForNavigation<WaitForEnvironmentSwitching>();
            containerRegistry.RegisterForNavigation<ProfilePage>();
            containerRegistry.RegisterForNavigation<ShiftsAndContactPage>();
            containerRegistry.RegisterForNavigation<SettingsPage>();
            containerRegistry.RegisterForNavigation<SearchProfileSettingsPage>();
            containerRegistry.RegisterForNavigation<DownloadDocumentsSettingsPage>();
            containerRegistry.RegisterForNavigation<AboutPage>();
            containerRegistry.RegisterForNavigation<HelpPage>();
            containerRegistry.RegisterForNavigation<ResetAppPage>();
            containerRegistry.RegisterForNavigation<DebugMenuPage>();
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            // Prism initialises modules without declared dependencies in the order they are added
            // here.
            moduleCatalog.AddModule<CommonModule>();
            moduleCatalog.AddModule<LoginModule>();
            moduleCatalog.AddModule<SynchronizationEngineModule>();
            moduleCatalog.AddModule<ProfileModule>();
            moduleCatalog.AddModule<DocumentsModule>();
        }

        protected override void OnInitialized()
        {
            // Loaded first, so the XAML resources exist before any page is created below.
            InitializeComponent();

            // Each page that a coordinator is registered for gets one when it first appears.
            PageAppearing += (_, appearingPage) =>
            {
                // A null from TryResolveCoordinatorFor leaves Coordinator null, so the lookup
                // repeats each time that page appears.
                if (appearingPage is ICoordinatedPage { Coordinator: null } page)
                {
                    page.Coordinator = Container.Resolve<ICoordinatorResolver>().TryResolveCoordinatorFor(page);
                }
            };

            // Started last, after the appearing handler is attached, so pages shown during
            // bootstrap get coordinators too.
            Container.Resolve<BootstrapCoordinator>().Start();
        }
    }
}
