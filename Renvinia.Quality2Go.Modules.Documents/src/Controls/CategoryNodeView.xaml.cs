/*
 * Code-behind for a compiled XAML node view deriving from NodeViewBase; its constructor only
 * builds the markup-declared element tree.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CategoryNodeView : NodeViewBase
	{
		public CategoryNodeView()
		{
			InitializeComponent();
		}
	}
}
