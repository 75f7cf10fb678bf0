/*
 * Holds the application id that DataProvider builds its content URI authority from.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class BuildConfig
    {
        public static string APPLICATION_ID => "com.renvinia.q2s";
    }
}
