/*
 * Empty Editor subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
	public class NoDecorationsEditor : Editor
	{
	}
}
