using DynamicData.Binding;
using Renvinia.Quality2Go.Contracts.Common;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    /// <summary>
    /// Lists <see cref="Nodes"/>; a tap opens a category or collection in NodeListPage and a
    /// document in DocumentPage.
    /// </summary>
    public partial class NodeList : CollectionView
    {
        public static readonly BindableProperty ShowFavoriteButtonProperty =
            BindableProperty.Create(nameof(ShowFavoriteButton), typeof(bool), typeof(NodeList), true);

        public NodeList()
        {
            InitializeComponent();
            ItemsSource = Nodes;
        }

        public ObservableCollectionExtended<INode> Nodes { get; } = new ObservableCollectionExtended<INode>();

        public bool ShowFavoriteButton
        {
            get => (bool)GetValue(ShowFavoriteButtonProperty);
            set => SetValue(ShowFavoriteButtonProperty, value);
        }
    }
}
