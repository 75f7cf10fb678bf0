/*
 * Backs a settings page where the user picks the tab the app starts on. Whenever the app setup
 * publishes its Tabs list, the list of localized tabs is rebuilt on the main thread. The tab saved
 * under "StartTab" is then preselected, with "Documents" used when nothing is saved. Apply saves
 * the choice, or removes the key when nothing is selected, then navigates back. The subscription
 * is disposed together with the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using DynamicData;
using DynamicData.Binding;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class SettingsPageViewModel : ViewModelBase
    {
        private readonly ObservableCollectionExtended<Tab> _tabs = new ObservableCollectionExtended<Tab>();

        #region properties
        /// <summary>
        /// Typed as object, so Apply checks that it actually holds a Tab before saving.
        /// </summary>
        private object _selectedTab;
        public object SelectedTab
        {
            get => _selectedTab;
            set => this.RaiseAndSetIfChanged(ref _selectedTab, value);
        }
        public IObservableCollection<Tab> Tabs => _tabs;
        #endregion

        #region ctor
        public SettingsPageViewModel(INavigationService navigationService, ILogger logger, ILocalizer localizer, IPreferences preferences, IAppSetupAccessor appSetupAccessor) : base(navigationService, logger)
        {
            if (localizer == null)
                throw new ArgumentNullException(nameof(localizer));

            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));

            if (appSetupAccessor == null)
                throw new ArgumentNullException(nameof(appSetupAccessor));

            appSetupAccessor
                .ConnectProperty<IReadOnlyList<TabNames>>(nameof(IAppSetupAccessor.Tabs))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(tabNames =>
                {
                    // Clearing first makes the list match only the latest emission, with no
                    // leftovers from earlier ones.
                    _tabs.Clear();
                    foreach (var tabName in tabNames)
                    {
                        // The title comes from a localizer key built from the enum name, for
                        // example TabNames.Documents maps to "MainPage_Tabs_Documents".
                        _tabs.Add(new Tab(tabName, localizer[$"MainPage_Tabs_{tabName}"]));
                    }

                    // The saved preference is read again on every emission and compared with each
                    // tab's enum name. If no tab matches, FirstOrDefault returns null and no tab
                    // is selected.
                    SelectedTab = _tabs.FirstOrDefault(t => t.Name.ToString() == preferences.GetString("StartTab", "Documents"));
                })
                .DisposeWith(this);

            Apply = ReactiveCommand.CreateFromTask(() =>
            {
                // When no tab is selected the key is removed, so the next rebuild falls back to
                // "Documents".
                if (SelectedTab is Tab tab)
                    preferences.Set("StartTab", tab.Name.ToString());
                else
                    preferences.Remove("StartTab");

                return NavigationService.GoBackAsync();
            });
        }
        #endregion

        #region commands
        
        public System.Windows.Input.ICommand Apply { get; }

        #endregion

        /// <summary>
        /// Pairs a tab's enum value with its localized title. ToString returns the title, so a view
        /// showing the object itself displays that title.
        /// </summary>
        public class Tab
        {
            private readonly string _title;

            public Tab(TabNames name, string title)
            {
                Name = name;
                _title = title;
            }

            public TabNames Name { get; }

            public override string ToString() => _title;
        }
    }
}
