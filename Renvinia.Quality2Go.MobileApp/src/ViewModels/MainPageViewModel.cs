/*
 * Shows the main page's tabs as a list that follows the app setup. On first initialization, the
 * view model subscribes to the setup's "Tabs" property. Each distinct tab list from that property
 * rebuilds the bound Tabs collection on the main thread. Each known tab name becomes a DynamicTab
 * with a localized title, its icons, page and module, and the tab matching the stored "StartTab"
 * preference is flagged to open first. The subscription is disposed together with the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.MobileApp.Controls;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using IPreferences = Renvinia.Quality2Go.Common.Helpers.IPreferences;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class MainPageViewModel : ViewModelBase, IInitialize
    {
        private readonly IAppSetupAccessor _appSetupAccessor;
        private readonly ILocalizer _localizer;

        private readonly IScopedPreferences _preferences;
        /// <summary>
        /// Set on the first Initialize call so later calls return early and do not add a second
        /// subscription.
        /// </summary>
        private bool _isInitialized;

        public MainPageViewModel(
            INavigationService navigationService, ILogger logger, ILocalizer localizer, IPreferences preferences,
            IAppSetupAccessor appSetupAccessor) : base(navigationService, logger)
        {
            _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _appSetupAccessor = appSetupAccessor ?? throw new ArgumentNullException(nameof(appSetupAccessor));
        }

        /// <summary>
        /// Bound collection that is cleared and refilled as a whole each time the tab list changes.
        /// </summary>
        public IObservableCollection<DynamicTab> Tabs { get; } = new ObservableCollectionExtended<DynamicTab>();

        /// <summary>
        /// Prism can call Initialize on every navigation to the page, but only the first call
        /// subscribes.
        /// </summary>
        public void Initialize(INavigationParameters parameters)
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;

            _appSetupAccessor
               .ConnectProperty<IReadOnlyList<TabNames>>("Tabs")
               .DistinctUntilChanged(tabNames => string.Join("|", tabNames))
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(
                    tabNames =>
                    {
                        // Clears the old set first so the new list fully replaces it in the given
                        // order.
                        Tabs.Clear();
                        // Favorites, Quickguides and Documents each map to their own page, and all
                        // three use the "Documents" module. Any other name maps to null and is
                        // filtered out, so an empty or all-unknown list leaves no tabs.
                        Tabs.AddRange(
                            tabNames
                               .Select(
                                    name => name switch
                                            {
                                                TabNames.Favorites => CreateTab(
                                                    name,
                                                    "MainPage_Tabs_Favorites",
                                                    "tab_favorites_active",
                                                    "tab_favorites_inactive",
                                                    "FavoritesPage",
                                                    "Documents"),
                                                TabNames.Quickguides => CreateTab(
                                                    name,
                                                    "MainPage_Tabs_Quickguides",
                                                    "tab_quickguides_active",
                                                    "tab_quickguides_inactive",
                                                    "QuickguidesPage",
                                                    "Documents"),
                                                TabNames.Documents => CreateTab(
                                                    name,
                                                    "MainPage_Tabs_Documents",
                                                    "tab_documents_active",
                                                    "tab_documents_inactive",
                                                    "DocumentsMainPage",
                                                    "Documents"),
                                                _ => null
                                            })
                               .Where(t => t != null)
                               .ToArray());
                    })
               .DisposeWith(this);
        }

        /// <summary>
        /// Builds one tab. The title is looked up in the localizer once, when the tab is created.
        /// </summary>
        private DynamicTab CreateTab(
            TabNames name, string titleKey, string iconActive, string iconInactive, string page, string module)
        {
            // StartAsCurrent compares the stored "StartTab" string with the enum name, falling
            // back to "Documents" when none is stored. So with no preference, only the Documents
            // tab starts as current.
            return new DynamicTab
                   {
                       Name = name.ToString(),
                       Title = _localizer[titleKey],
                       IconActive = iconActive,
                       IconInactive = iconInactive,
                       Module = module,
                       Page = page,
                       StartAsCurrent = _preferences.GetString("StartTab", "Documents") == name.ToString()
                   };
        }
    }
}
