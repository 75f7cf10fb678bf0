/*
 * Code-behind for a compiled XAML view that extends DocumentRefNodeView and identifies itself as a
 * collection for favorites.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CollectionNodeView : DocumentRefNodeView
	{
		/// <summary>
		/// Overrides the base property with a fixed value that is the same for every instance.
		/// </summary>
		public override FavoriteType FavoriteType => FavoriteType.Collection;

		public CollectionNodeView()
		{
			InitializeComponent();
		}
	}
}
