/*
 * Picks the template for each item in a Xamarin.Forms list without looking at the item itself.
 */
namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    using Xamarin.Forms;

    public class FilterFromListSelectorPageItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultItemTemplate { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // ItemTemplate wins whenever it is set; otherwise DefaultItemTemplate is used, which
            // may also be null.
            return ItemTemplate ?? DefaultItemTemplate;
        }
    }
}
