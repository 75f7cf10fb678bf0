/*
 * Drives the reset page: it shows the current app environment, lets the user toggle the debug
 * menu, and resets the app by switching to the selected environment. ShowDebugMenu is written to
 * preferences on each assignment and also decides which version string Version shows. The reset
 * command reads Environment only when it runs, so whatever selection is current at that moment is
 * the one applied.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.MobileApp.Views;
using Prism.Navigation;
using System.Reactive.Linq;
using System.Windows.Input;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.MobileApp.Resources;
using ReactiveUI;
using Serilog;
using Xamarin.CommunityToolkit.UI;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class ResetAppPageViewModel : ViewModelBase
    {
        readonly IPreferences _preferences;
        readonly ObservableAsPropertyHelper<string> _version;

        AppEnvironment _environment;
        bool _showDebugMenu;

        public AppEnvironment Environment
        {
            get => _environment;
            set => this.RaiseAndSetIfChanged(ref _environment, value);
        }

        public ICommand PerformReset { get; }

        public bool ShowDebugMenu
        {
            get => _showDebugMenu;
            set
            {
                this.RaiseAndSetIfChanged(ref _showDebugMenu, value);
                _preferences.ShowDebugMenu(value);
            }
        }

        public string Version => _version.Value;

        public ResetAppPageViewModel(INavigationService navigationService, ILogger logger, IEnvironmentManager environmentManager, IPreferences preferences) : base(navigationService, logger)
        {
            if( environmentManager == null )
                throw new ArgumentNullException(nameof(environmentManager));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

            Environment = environmentManager.CurrentEnvironment;
            // The Test environment always starts with the debug menu on, whatever the
            // stored preference says, and that choice is saved back through the setter.
            ShowDebugMenu = _preferences.ShowDebugMenu() || Environment == AppEnvironment.Test;
            // This helper is created after ShowDebugMenu has been set, so its first value matches
            // the initial flag; with the menu on, Version shows the informational version, which
            // is null if that attribute is missing.
            _version = this
                .WhenAnyValue(vm => vm.ShowDebugMenu)
                .Select(showDebugMenuItems => showDebugMenuItems ? GetAssemblyInformationalVersion() : GetAssemblyVersion())
                .ToPropertyWithDisposer(this, nameof(Version));

            // Task.Run keeps the environment switch off the calling thread, and force is always
            // passed as true.
            PerformReset = ReactiveCommand.CreateFromTask(() =>
                Task.Run(() => environmentManager.SwitchEnvironmentAsync(environment: Environment, force: true)));
        }

        string GetAssemblyInformationalVersion()
            => GetType().Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        /// <summary>
        /// Falls back to the assembly name's version when there is no file version attribute.
        /// </summary>
        string GetAssemblyVersion()
            => GetType().Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? GetType().Assembly.GetName().Version.ToString();
    }
}
