/*
 * Exposes a touch point as two read-only double coordinates, X and Y.
 */
using Xamarin.Forms.PlatformConfiguration;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public interface ITouchInfo
    {
        double X { get; }
        double Y { get; }
    }
}
