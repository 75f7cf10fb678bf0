using System.Globalization;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// The Danish culture that data formatting, parsing and sorting use whatever the device culture.
    /// </summary>
    public static class Danish
    {
        public static readonly CultureInfo Instance = CultureInfo.GetCultureInfo("da-DK");
    }
}
