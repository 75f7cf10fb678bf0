/*
 * Holds a success flag and an array of AppSetupDocument entries.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class AppSetupDocumentsRoot
    {
        public bool success;
        public AppSetupDocument[] docs;
    }
}
