/*
 * Lists two modes, None and UpperCase; None is the default value, zero.
 */
namespace Renvinia.Quality2Go.Common.Localization
{
    public enum TranslateMode
    {
        None,
        UpperCase
    }
}
