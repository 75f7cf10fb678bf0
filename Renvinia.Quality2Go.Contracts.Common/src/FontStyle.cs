/*
 * Lists font styles with sequential values and no flags attribute, so styles cannot be combined.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public enum FontStyle
    {
        Bold,

        Italic,

        Underline
    }

}
