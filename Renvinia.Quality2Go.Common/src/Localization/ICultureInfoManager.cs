/*
 * Supplies a CultureInfo through one parameterless getter, GetCurrentCultureInfo.
 */
using System.Globalization;

namespace Renvinia.Quality2Go.Common.Localization
{
    public interface ICultureInfoManager
    {
        CultureInfo GetCurrentCultureInfo();
    }
}
