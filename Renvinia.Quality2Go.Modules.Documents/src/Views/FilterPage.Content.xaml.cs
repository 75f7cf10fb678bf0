/*
 * Builds the filter page's whole layout in code: a header with back and reset commands, a
 * scrollable column of facet sections, and a footer with the commit view. Almost every control is
 * wired to FilterPageViewModel through binding paths written with nameof, so the view model
 * decides what is visible, what counts are shown and which commands run. The two organization
 * facets navigate to a list selector page through the view model's navigation service, passing
 * along the collection that holds the selections. Content is assigned only after every part has
 * been built and bound.
 */
using System;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Documents.Controls;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Prism.Navigation;
using Prism.Services.Dialogs;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class FilterPage : PageBase<FilterPageViewModel>
    {
        #region Private Methods

        /// <summary>
        /// Bindings here carry only paths and no source, so they resolve against the binding
        /// context these views inherit from the page.
        /// </summary>
        private void BuildContent()
        {
            var goBackButton = new Button { Text = "<" };
            goBackButton.SetBinding(Button.CommandProperty, nameof(FilterPageViewModel.GoBack));

            var resetFilterButton = new Button { Text = Translate("FilterPage_ResetButton") };
            resetFilterButton.SetBinding(Button.CommandProperty, nameof(FilterPageViewModel.ResetFilter));

            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { goBackButton, new Label { Text = Translate("FilterPage_Title") }, resetFilterButton }
            };

            var documentTypeSelector = new DocumentTypeFilterSelector();
            // The selector's SelectedDocumentTypes property is bound to the same DocumentTypes
            // collection that the section below counts and lists.
            documentTypeSelector.SetBinding(DocumentTypeFilterSelector.SelectedDocumentTypesProperty, nameof(FilterPageViewModel.DocumentTypes));

            var documentTypesSection = CreateFacetSection(
                nameof(FilterPageViewModel.ShowFilterDocumentType),
                nameof(FilterPageViewModel.DocumentTypes),
                nameof(FilterPageViewModel.DocumentTypesCountVisible),
                new StackLayout { Children = { new Label { Text = Translate("FilterPage_DocumentTypeFilterTitle") }, documentTypeSelector } });

            // The lambda reads ViewModel.PublishedByOrganizations when the button is tapped, not
            // while the layout is built. If the view model swaps in a new collection, the selector
            // page still receives the current one.
            var publishedByOrganizationsSection = CreateFacetSection(
                nameof(FilterPageViewModel.ShowFilterPublishedByOrganization),
                nameof(FilterPageViewModel.PublishedByOrganizations),
                nameof(FilterPageViewModel.ShowPublishedByOrganizationsCount),
                ChooseButton(WellKnownFacetNames.PublishedByOrganization, "FilterPage_PublishedByOrganizationFilterTitle", () => ViewModel.PublishedByOrganizations));

            // This works like the published-by section, but for the valid-for facet and its own
            // collection.
            var validForOrganizationsSection = CreateFacetSection(
                nameof(FilterPageViewModel.ShowFilterValidForOrganization),
                nameof(FilterPageViewModel.ValidForOrganizations),
                nameof(FilterPageViewModel.ShowValidForOrganizationsCount),
                ChooseButton(WellKnownFacetNames.ValidForOrganization, "FilterPage_ValidForOrganizationFilterTitle", () => ViewModel.ValidForOrganizations));

            var onlyFavoritesSwitch = new Switch();
            // TwoWay binding makes a toggle write OnlyFavorites back to the view model, and lets
            // later view model changes move the switch.
            onlyFavoritesSwitch.SetBinding(Switch.IsToggledProperty, nameof(FilterPageViewModel.OnlyFavorites), BindingMode.TwoWay);

            var onlyFavoritesSection = new StackLayout
            {
                Children = { onlyFavoritesSwitch }
            };
            // The favorites row has no facet chooser or item list, so it binds its own visibility
            // rather than going through CreateFacetSection.
            onlyFavoritesSection.SetBinding(IsVisibleProperty, nameof(FilterPageViewModel.ShowFilterOnlyFavorites));
            var onlyFavoritesTap = new TapGestureRecognizer();
            onlyFavoritesTap.Tapped += OnlyFavoritesTapGestureRecognizer_OnTapped;
            // The tap recognizer covers the whole row, not only the switch.
            onlyFavoritesSection.GestureRecognizers.Add(onlyFavoritesTap);

            var filterItemsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            // A horizontal row of the view model's FilterItems, each rendered with the page's
            // FilterItemTemplate.
            filterItemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(FilterPageViewModel.FilterItems));
            BindableLayout.SetItemTemplate(filterItemsLayout, FilterItemTemplate);

            var commitButton = new Button();
            commitButton.SetBinding(Button.CommandProperty, nameof(FilterPageViewModel.CommitFilter));
            commitButton.SetBinding(IsVisibleProperty, nameof(FilterPageViewModel.ShowCommitView));
            // The commit button's text comes from the view model, so the view model can change the
            // wording while the page is open.
            commitButton.SetBinding(Button.TextProperty, nameof(FilterPageViewModel.CommitButtonText));

            var commitView = new StackLayout
            {
                Children = { filterItemsLayout, commitButton }
            };
            commitView.SetBinding(IsVisibleProperty, nameof(FilterPageViewModel.ShowCommitView));

            // The ScrollView fills and expands, so the header stays at the top and the commit view
            // stays at the bottom while the facet sections scroll between them.
            Content = new StackLayout
            {
                Children =
                {
                    header,
                    new ScrollView
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = new StackLayout
                        {
                            Children =
                            {
                                documentTypesSection,
                                publishedByOrganizationsSection,
                                validForOrganizationsSection,
                                onlyFavoritesSection
                            }
                        }
                    },
                    commitView
                }
            };
        }

        /// <summary>
        /// Builds one facet from its chooser, a count label and an item list. The section shows only while the
        /// showPath property is true, and all paths resolve against the page's binding context.
        /// </summary>
        private static View CreateFacetSection(string showPath, string itemsPath, string countVisiblePath, View chooser)
        {
            var countLabel = new Label();
            countLabel.SetBinding(IsVisibleProperty, countVisiblePath);
            // The path is nested. With itemsPath "PublishedByOrganizations", the label binds to
            // "PublishedByOrganizations.Count" and shows how many values that collection holds.
            countLabel.SetBinding(Label.TextProperty, itemsPath + ".Count");

            var itemsLayout = new StackLayout();
            // A DataTemplate built from a factory creates a fresh
            // FilterPageOrganizationItemTemplate for each item in the collection.
            BindableLayout.SetItemTemplate(itemsLayout, new DataTemplate(() => new FilterPageOrganizationItemTemplate()));
            itemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, itemsPath);

            var section = new StackLayout
            {
                Children = { chooser, countLabel, itemsLayout }
            };
            // Visibility is bound on the whole section, so the chooser, the count and the list
            // hide together.
            section.SetBinding(IsVisibleProperty, showPath);
            return section;
        }

        /// <summary>
        /// Opens the list of the facet's values; the page ticks them in the filter's own collection.
        /// </summary>
        private View ChooseButton(string facetName, string titleKey, Func<IObservableCollection<FacetValue>> selected) =>
            new Button
            {
                Text = Translate(titleKey),
                Command = new Command(() => ViewModel.NavigationService.NavigateAsync("FilterFromListSelectorPage",
                    ("FacetName", facetName), ("Selected", selected()), ("Subtitle", Translate(titleKey))))
            };

        /// <summary>
        /// Reuses the XAML TranslateExtension from code by setting its Text to the resource key and
        /// calling ProvideValue directly.
        /// </summary>
        private static string Translate(string key) => new TranslateExtension { Text = key }.ProvideValue(null);

        #endregion
    }
}
