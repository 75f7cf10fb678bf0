/*
 * Holds a success flag, an array of Template entries and a count.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    public class TemplateRoot
    {
        public bool success;
        public Template[] templates;
        public int count;
    }
}
