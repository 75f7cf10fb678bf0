/*
 * Holds a success flag, an array of LocalAddition entries and a count.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class LocalAdditionsRoot
    {
        public bool success;
        public LocalAddition[] docs;
        public int count;
    }
}
