/**
 * Explanation: 
 * 
 * This code snippet solves the issue of BindingContext not being propogated from DataTemplateView
 * to its Content when that Content is created through the notion of a DataTemplate at runtime.
 */


using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
    public class DataTemplateView : ContentView
    {
        /// <summary>
        /// Changing Template runs the static callback below, which rebuilds Content; with the null
        /// default the view shows nothing until a template is set.
        /// </summary>
        public static readonly BindableProperty TemplateProperty =
           BindableProperty.Create(nameof(Template), typeof(DataTemplate), typeof(DataTemplateView), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnTemplateChanged);

        public DataTemplate Template
        {
            get => (DataTemplate)GetValue(TemplateProperty);
            set => SetValue(TemplateProperty, value);
        }

        /// <summary>
        /// Keeps an existing Content in step when this view's context changes, without rebuilding
        /// it.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            UpdateBindingContext();
        }

        private void OnTemplateChanged()
        {
            var viewTemplate = Template;

            // A selector is evaluated against the BindingContext current at template change; later
            // context changes keep the chosen template.
            if (viewTemplate is DataTemplateSelector dts)
            {
                viewTemplate = dts.SelectTemplate(BindingContext, this);
            }

            if (viewTemplate == null)
            {
                Content = null;
            }
            else
            {
                // The cast throws if the template's root is not a View.
                Content = (View)viewTemplate.CreateContent();
            }

            UpdateBindingContext();
        }

        void UpdateBindingContext()
        {
            // The var pattern always matches, so only the null check filters.
            if (Content is var c && c != null)
                c.BindingContext = BindingContext;
        }

        static void OnTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is DataTemplateView view)
                view.OnTemplateChanged();
        }
    }
}
