/*
 * Holds a success flag, an array of Collection entries and a count.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class CollectionsRoot
    {
        public bool success;
        public Collection[] collections;
        public int count;
    }
}
