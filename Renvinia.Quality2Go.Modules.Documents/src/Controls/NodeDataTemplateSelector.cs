/*
 * Chooses a Xamarin.Forms template for a tree node by testing which contract interface the item
 * implements.
 */
namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    using Contracts.Documents;
    using Xamarin.Forms;

    public class NodeDataTemplateSelector : DataTemplateSelector
    {
        #region Public Properties

        public DataTemplate CategoryTemplate { get; set; }

        public DataTemplate CollectionTemplate { get; set; }

        public DataTemplate DocumentTemplate { get; set; }
        #endregion

        #region Protected Methods

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Order matters: an item that implements several interfaces gets the first match,
            // checking document, then collection, then category; anything else, including null,
            // yields a null template.
            if (item is IDocumentRef)
                return DocumentTemplate;
            else if (item is ICollection)
                return CollectionTemplate;
            else if (item is ICategory)
                return CategoryTemplate;
            else
                return null;
        } 
        #endregion
    }
}
