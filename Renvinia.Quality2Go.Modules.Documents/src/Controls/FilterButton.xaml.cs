/*
 * A Xamarin.Forms content view that exposes a base search Term, a FilterBuilder and an
 * applied-filter flag as bindable properties, so that XAML bindings can supply them.
 */
using Xamarin.Forms;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Controls {
    public partial class FilterButton : ContentView {
        /// <summary>
        /// No default value is given, so BaseTerm and FilterBuilder stay null until they are bound
        /// or set.
        /// </summary>
        public static readonly BindableProperty BaseTermProperty = BindableProperty.Create(nameof(BaseTerm), typeof(Term), typeof(FilterButton));
        public static readonly BindableProperty FilterBuilderProperty = BindableProperty.Create(nameof(FilterBuilder), typeof(FilterBuilder), typeof(FilterButton));
        /// <summary>
        /// Defaults to false, so the view reports no applied filter until a binding changes it.
        /// </summary>
        public static readonly BindableProperty IsFilterAppliedProperty = BindableProperty.Create(nameof(IsFilterApplied), typeof(bool), typeof(FilterButton), false);

        /// <summary>
        /// The wrappers go through GetValue and SetValue, so values set here and values set by
        /// bindings share one store.
        /// </summary>
        public Term BaseTerm
        {
            get => (Term)GetValue(BaseTermProperty);
            set => SetValue(BaseTermProperty, value);
        }

        public FilterBuilder FilterBuilder
        {
            get => (FilterBuilder)GetValue(FilterBuilderProperty);
            set => SetValue(FilterBuilderProperty, value);
        }

        public bool IsFilterApplied
        {
            get => (bool)GetValue(IsFilterAppliedProperty);
            set => SetValue(IsFilterAppliedProperty, value);
        }

        /// <summary>
        /// Builds the children declared in the XAML markup; the named elements exist only after
        /// this call.
        /// </summary>
        public FilterButton() {
            InitializeComponent();
        }
    }
}
