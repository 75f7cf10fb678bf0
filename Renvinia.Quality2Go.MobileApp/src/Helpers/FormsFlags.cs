/*
 * Supplies the experimental feature flag names, as a fresh array on each read.
 */
namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public static class FormsFlags
    {
        public static string[] Flags => new[]
        {
            "Expander_Experimental"
        };
    }
}
