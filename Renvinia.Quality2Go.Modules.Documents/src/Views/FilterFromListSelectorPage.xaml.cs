/*
 * Page code-behind that passes the view model's ItemTemplate to a template selector from the page
 * resources while the page is active, and flips an item's selection when its button is clicked.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.XamForms;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.Controls;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class FilterFromListSelectorPage : PageBase<FilterFromListSelectorPageViewModel>
    {
        public FilterFromListSelectorPage()
        {
            InitializeComponent();

            // Read after InitializeComponent, which loads the XAML resources; the same selector
            // instance is updated by every later subscription.
            var itemTemplateSelector = (FilterFromListSelectorPageItemTemplateSelector)Resources["FilterFromListSelectorPageItemTemplateSelector"];
            
            // The subscription is disposed on deactivation and created again on each activation.
            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(v => v.ViewModel.ItemTemplate).Subscribe(itemTemplate =>
                {
                    itemTemplateSelector.ItemTemplate = itemTemplate;
                }).DisposeWith(disposables);
            });
        }

        private void ListItemButton_OnClicked(object sender, EventArgs e)
        {
            // Clicks whose sender has another binding context do nothing; each matching click
            // inverts IsSelected.
            if (sender is VisualElement element && element.BindingContext is FilterFromListSelectorPageViewModel.ItemViewModel itemViewModel)
                itemViewModel.IsSelected = !itemViewModel.IsSelected;
        }
    }
}
