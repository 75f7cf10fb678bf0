/*
 * Integer codes for cursor field kinds: null, integer, float, string and blob.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    internal enum CURSOR_FIELD_TYPE
    {
        NULL = 0,
        INTEGER = 1,
        FLOAT = 2,
        STRING = 3,
        BLOB = 4
    }
}
