/*
 * Provides a two-choice selector for documents or collections, with each choice held in its own
 * two-way bindable boolean. The click handlers set one flag true and the other false, so a click
 * always leaves exactly one selected.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentsOrCollectionsSelector : Grid
    {
        /// <summary>
        /// Defaults to false, so neither choice is selected until a click or binding sets one.
        /// Nothing here keeps it opposite to IsDocumentsSelected when it is set from outside.
        /// </summary>
        public static readonly BindableProperty IsCollectionsSelectedProperty =
            BindableProperty.Create(nameof(IsCollectionsSelected), typeof(bool), typeof(DocumentsOrCollectionsSelector), false, BindingMode.TwoWay);

        public bool IsCollectionsSelected
        {
            get => (bool)GetValue(IsCollectionsSelectedProperty);
            set => SetValue(IsCollectionsSelectedProperty, value);
        }

        public static readonly BindableProperty IsDocumentsSelectedProperty =
            BindableProperty.Create(nameof(IsDocumentsSelected), typeof(bool), typeof(DocumentsOrCollectionsSelector), false, BindingMode.TwoWay);

        public bool IsDocumentsSelected
        {
            get => (bool)GetValue(IsDocumentsSelectedProperty);
            set => SetValue(IsDocumentsSelectedProperty, value);
        }

        public DocumentsOrCollectionsSelector()
        {
            // Loads the control's XAML-defined content.
            InitializeComponent();
        }

        private void CollectionsButton_OnClicked(object sender, EventArgs e)
        {
            // The other flag is cleared before this one is set, so observers may briefly see both
            // false but never both true.
            IsDocumentsSelected = false;
            IsCollectionsSelected = true;
        }

        private void DocumentsButton_OnClicked(object sender, EventArgs e)
        {
            IsDocumentsSelected = true;
            IsCollectionsSelected = false;
        }
    }
}
