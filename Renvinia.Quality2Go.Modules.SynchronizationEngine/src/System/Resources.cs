/*
 * Returns each lookup key unchanged, with a new instance per call.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    public class Resources
    {
        public string getString(string key) => key;

        public static Resources GetInstance() => new Resources();
    }
}
