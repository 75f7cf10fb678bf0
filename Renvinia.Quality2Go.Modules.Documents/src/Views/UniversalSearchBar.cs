/*
 * Wraps a SearchBar and exposes its text and placeholder as bindable properties of its own,
 * binding the inner bar back to this view.
 */
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    /// <summary>
    /// The search field at the top of the list pages: <see cref="SearchText"/> follows what is typed.
    /// </summary>
    public class UniversalSearchBar : ContentView
    {
        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(UniversalSearchBar));

        /// <summary>
        /// TwoWay by default, so text typed into the inner bar reaches whatever the outer
        /// SearchText is bound to without a mode on that binding.
        /// </summary>
        public static readonly BindableProperty SearchTextProperty =
            BindableProperty.Create(nameof(SearchText), typeof(string), typeof(UniversalSearchBar), null, BindingMode.TwoWay);

        public UniversalSearchBar()
        {
            var searchBar = new SearchBar();
            // source: this makes the binding read this view's properties and ignore the
            // BindingContext inherited from the page.
            searchBar.SetBinding(SearchBar.TextProperty, new Binding(nameof(SearchText), BindingMode.TwoWay, source: this));
            searchBar.SetBinding(SearchBar.PlaceholderProperty, new Binding(nameof(Placeholder), source: this));
            Content = searchBar;
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }
    }
}
