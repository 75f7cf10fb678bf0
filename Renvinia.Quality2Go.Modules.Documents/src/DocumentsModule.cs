/*
 * A Prism module for the documents area. When Prism calls RegisterTypes while loading the module,
 * it adds the module's string resources as a localization source. It then registers each documents
 * page with its view model so that Prism navigation can open them.
 */
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Modules.Documents.Resources;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Renvinia.Quality2Go.Modules.Documents.Views;
using Prism.Ioc;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents
{
    public class DocumentsModule : ModuleBase
    {
        /// <summary>
        /// The logger is only passed on to the base class, and this class keeps no state of its
        /// own.
        /// </summary>
        public DocumentsModule(ILogger logger) : base(logger)
        {
        }

        public override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // register module localizations
            containerRegistry.RegisterLocalizationSource(Strings.ResourceManager);

            // Each call pairs a page with its view model under Prism's default key, which is the
            // page class name. Navigating to "DocumentsMainPage" builds that page and binds a
            // DocumentsMainPageViewModel to it. A page left out of this list cannot be opened by
            // name.
            containerRegistry.RegisterForNavigation<DocumentsMainPage, DocumentsMainPageViewModel>();
            containerRegistry.RegisterForNavigation<SelectCollectionToSyncPage, SelectCollectionToSyncPageViewModel>();
            containerRegistry.RegisterForNavigation<NodeListPage, NodeListPageViewModel>();
            containerRegistry.RegisterForNavigation<DocumentPage, DocumentPageViewModel>();
            containerRegistry.RegisterForNavigation<SelectOrganizationsToSyncPage, SelectOrganizationsToSyncPageViewModel>();
            containerRegistry.RegisterForNavigation<FavoritesPage, FavoritesPageViewModel>();
            containerRegistry.RegisterForNavigation<TasksPage, TasksPageViewModel>();
            containerRegistry.RegisterForNavigation<QuickguidesPage, QuickguidesPageViewModel>();
            containerRegistry.RegisterForNavigation<QuickguidesListPage, QuickguidesListPageViewModel>();
            containerRegistry.RegisterForNavigation<EmergenciesPage, EmergenciesPageViewModel>();
            containerRegistry.RegisterForNavigation<FilterPage, FilterPageViewModel>();
            containerRegistry.RegisterForNavigation<FilterFromListSelectorPage, FilterFromListSelectorPageViewModel>();
            containerRegistry.RegisterForNavigation<PrivateNotesPage, PrivateNotesPageViewModel>();
            containerRegistry.RegisterForNavigation<TaskActionPage, TaskActionPageViewModel>();
            containerRegistry.RegisterForNavigation<PrivateNoteEditPage, PrivateNoteEditPageViewModel>();
            // To add a page, add another line of this form.
            containerRegistry.RegisterForNavigation<InAppBrowserPage, InAppBrowserPageViewModel>();
        }
    }
}
