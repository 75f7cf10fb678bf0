/*
 * Custom view that exposes a document and a private-notes flag as bindable properties, so a page
 * can set them through XAML bindings; both values live in the BindableObject property store, not
 * in fields.
 */
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Renvinia.Quality2Go.Contracts.Documents;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    public partial class PrivateNotesButton : ContentView
    {
        public static readonly BindableProperty DocumentProperty = BindableProperty.Create(
                nameof(Document), typeof(IDocument), typeof(PrivateNotesButton));

        public IDocument Document
        {
            get => (IDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        /// <summary>
        /// Defaults to false, so the view reports no private notes until a binding or caller sets
        /// it.
        /// </summary>
        public static readonly BindableProperty PrivateNotesExistsProperty = BindableProperty.Create(
                nameof(PrivateNotesExists), typeof(bool), typeof(PrivateNotesButton), false);

        public bool PrivateNotesExists
        {
            get => (bool)GetValue(PrivateNotesExistsProperty);
            set => SetValue(PrivateNotesExistsProperty, value);
        }

        public PrivateNotesButton()
        {
            InitializeComponent();
        }
    }
}
