/*
 * Exposes five boolean switches for the debug menu page and keeps each one mirrored in app
 * preferences. Each property setter first updates its backing field and raises change notification
 * through ReactiveUI, then always writes the value to the matching IPreferences member, so the
 * stored value follows every assignment. The constructor reads the stored values and assigns them
 * through those same setters, so construction also writes each flag straight back to preferences.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.MobileApp.Views;
using Renvinia.Quality2Go.Modules.Documents.Helpers;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class DebugMenuPageViewModel : ViewModelBase
    {
        private readonly IPreferences _preferences;

        /// <summary>
        /// Backing fields for the five flags; they start false and are only changed through the
        /// public setters, so preferences stay in step with them.
        /// </summary>
        bool _enableFiltering;
        bool _showFilterDocumentType;
        bool _showFilterOnlyFavorites;
        bool _showFilterPublishedByOrganization;
        bool _showFilterValidForOrganization;

        public bool EnableFiltering
        {
            get => _enableFiltering;
            set
            {
                // The preferences write runs even when RaiseAndSetIfChanged finds no change, so
                // assigning true twice writes true twice; the other four setters follow the same
                // order.
                this.RaiseAndSetIfChanged(ref _enableFiltering, value);
                _preferences.EnableFiltering(value);
            }
        }

        public bool ShowFilterDocumentType
        {
            get => _showFilterDocumentType;
            set
            {
                this.RaiseAndSetIfChanged(ref _showFilterDocumentType, value);
                _preferences.ShowFilterDocumentType(value);
            }
        }

        public bool ShowFilterOnlyFavorites
        {
            get => _showFilterOnlyFavorites;
            set
            {
                this.RaiseAndSetIfChanged(ref _showFilterOnlyFavorites, value);
                _preferences.ShowFilterOnlyFavorites(value);
            }
        }

        public bool ShowFilterPublishedByOrganization
        {
            get => _showFilterPublishedByOrganization;
            set
            {
                this.RaiseAndSetIfChanged(ref _showFilterPublishedByOrganization, value);
                _preferences.ShowFilterPublishedByOrganization(value);
            }
        }

        public bool ShowFilterValidForOrganization
        {
            get => _showFilterValidForOrganization;
            set
            {
                this.RaiseAndSetIfChanged(ref _showFilterValidForOrganization, value);
                _preferences.ShowFilterValidForOrganization(value);
            }
        }

        /// <summary>
        /// EnableFiltering and the four ShowFilter flags are loaded from preferences here.
        /// </summary>
        public DebugMenuPageViewModel(INavigationService navigationService, ILogger logger, IPreferences preferences)
            : base(navigationService, logger)
        {
            // The preferences field must be assigned before the flag properties below, because
            // every setter calls into it.
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            EnableFiltering = _preferences.EnableFiltering();
            ShowFilterDocumentType = _preferences.ShowFilterDocumentType();
            ShowFilterOnlyFavorites = _preferences.ShowFilterOnlyFavorites();
            ShowFilterPublishedByOrganization = _preferences.ShowFilterPublishedByOrganization();
            ShowFilterValidForOrganization = _preferences.ShowFilterValidForOrganization();
        }
    }
}
