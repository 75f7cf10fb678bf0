/*
 * Builds the fixed list of entries for the download documents settings page: organizations valid
 * for, organizations published by, and collections. Each entry pairs a localized title with a live
 * count text and a command that navigates to a selection page. The counts come from the
 * organization and collection providers as observables, and each MenuItem turns its stream into a
 * Count property that reads "0" until the first value arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.MobileApp.Views;
using Renvinia.Quality2Go.MobileApp.Resources;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using DynamicData.Aggregation;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class DownloadDocumentsSettingsPageViewModel : ViewModelBase
    {
        public IReadOnlyList<MenuItem> MenuItems { get; }

        public DownloadDocumentsSettingsPageViewModel(INavigationService navigationService, ILogger logger, ILocalizer localizer, IOrganizationProvider organizationProvider, ICollectionProvider collectionProvider) : base(navigationService, logger)
        {
            if( localizer == null )
                throw new ArgumentNullException(nameof(localizer));
            if( organizationProvider == null )
                throw new ArgumentNullException(nameof(organizationProvider));
            if( collectionProvider == null )
                throw new ArgumentNullException(nameof(collectionProvider));

            // Local helper that closes over localizer and this view model; it turns each count
            // into plain text, so 3 becomes "3", and wraps NavigateAsync in a ReactiveCommand that
            // passes the given name and value pairs as navigation parameters.
            MenuItem CreateMenuItem(string nameLocalizationKey, IObservable<int> countObservable, string navigateTo, (string Name, object Value)[] navigationParameters)
                => new MenuItem(owner: this,
                    title: localizer[nameLocalizationKey],
                    count: countObservable.Select(v => $"{v}"),
                    navigateTo :ReactiveCommand.CreateFromTask(() => NavigationService.NavigateAsync(navigateTo, navigationParameters)));

            // The list is immutable and built once; both organization entries open the same page
            // and differ only in the OrganizationSyncType parameter, while the collections entry
            // passes an empty parameter array.
            MenuItems = ImmutableList.ToImmutableList(new[]
            {
                CreateMenuItem("DownloadDocumentsSettingsPage_MenuItem_ValidFor", organizationProvider.ConnectSyncedOrganizations(OrganizationSyncType.ValidFor, out var organizationsValidFor).Count(), "SelectOrganizationsToSyncPage", new[] {(nameof(OrganizationSyncType), (object)OrganizationSyncType.ValidFor)}),
                CreateMenuItem("DownloadDocumentsSettingsPage_MenuItem_PublishedBy", organizationProvider.ConnectSyncedOrganizations(OrganizationSyncType.PublishedBy, out var organizationsPublisher).Count(), "SelectOrganizationsToSyncPage", new[] {(nameof(OrganizationSyncType), (object)OrganizationSyncType.PublishedBy)}),
                CreateMenuItem("DownloadDocumentsSettingsPage_MenuItem_Collections", collectionProvider.ConnectSyncedCollections(out var collections).Count(), "SelectCollectionToSyncPage", Array.Empty<(string Name, object Value)>()),
            });
        }

        public class MenuItem : ReactiveObject
        {
            readonly ObservableAsPropertyHelper<string> _count;

            public string Count => _count.Value;

            public ICommand NavigateTo { get; }

            public string Title { get; }

            public MenuItem(DownloadDocumentsSettingsPageViewModel owner, string title, IObservable<string> count, ICommand navigateTo)
            {
                Title = title ?? throw new ArgumentNullException(nameof(title));
                // Prepend("0") gives Count a value before the provider emits anything; owner goes
                // in as the third argument here, which is the only place the owner parameter is
                // used.
                _count = (count ?? throw new ArgumentNullException(nameof(count))).Prepend("0").ToPropertyWithDisposer(this, nameof(Count), owner);
                NavigateTo = navigateTo ?? throw new ArgumentNullException(nameof(navigateTo));
            }
        }
    }
}
