/*
 * A list row for a node with an id, built in code: a bold title and a smaller publisher label
 * stacked with a tag list in a stretching column, and a fixed-size favourite button in an
 * auto-width column beside them. The labels and the button's id and favourite state bind to the
 * row's BindingContext, while the button's visibility binds to this view's own ShowFavoriteButton.
 * Subclasses change the kind of favourite by overriding FavoriteType.
 */
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Common.Controls;
using Renvinia.Quality2Go.Modules.Profile.Views;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    /// <summary>
    /// A row for a node with an id (a document, or a collection in CollectionNodeView): title,
    /// publisher, tags and a favorite button of kind <see cref="FavoriteType"/>.
    /// </summary>
    public class DocumentRefNodeView : NodeViewBase
    {
        /// <summary>
        /// Defaults to true, so the favourite button shows unless a page turns it off.
        /// </summary>
        public static readonly BindableProperty ShowFavoriteButtonProperty =
            BindableProperty.Create(nameof(ShowFavoriteButton), typeof(bool), typeof(DocumentRefNodeView), true);

        public DocumentRefNodeView()
        {
            var title = new Label { FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, "Title");

            var publisher = new Label { FontSize = 12 };
            publisher.SetBinding(Label.TextProperty, "Publisher");

            // FavoriteType is read once here, while the constructor runs, so an override must
            // return a value that needs no state a subclass constructor sets later.
            var favoriteButton = new FavoriteButton { FavoriteType = FavoriteType, WidthRequest = 25, HeightRequest = 25, VerticalOptions = LayoutOptions.Center };
            favoriteButton.SetBinding(FavoriteButton.NodeIdProperty, "Id");
            favoriteButton.SetBinding(FavoriteButton.IsFavoriteProperty, "IsFavorite");
            // source: this binds to the view itself instead of the node in the BindingContext,
            // which has no ShowFavoriteButton.
            favoriteButton.SetBinding(IsVisibleProperty, new Binding(nameof(ShowFavoriteButton), source: this));

            var grid = new Grid
            {
                Padding = new Thickness(17, 10),
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }
            };
            grid.Children.Add(new StackLayout { Spacing = 2, Children = { title, publisher, new TagList() } });
            // Column 1, row 0: the auto-width column keeps the button at its requested size while
            // the text takes the rest.
            grid.Children.Add(favoriteButton, 1, 0);
            Content = grid;
        }

        public virtual FavoriteType FavoriteType => FavoriteType.Document;

        public bool ShowFavoriteButton
        {
            get => (bool)GetValue(ShowFavoriteButtonProperty);
            set => SetValue(ShowFavoriteButtonProperty, value);
        }
    }
}
