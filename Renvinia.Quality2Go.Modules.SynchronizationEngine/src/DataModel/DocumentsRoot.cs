/*
 * Holds a success flag, an array of Document entries and a count.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class DocumentsRoot
    {
        public bool success;
        public Document[] docs;
        public int count;
    }
}
