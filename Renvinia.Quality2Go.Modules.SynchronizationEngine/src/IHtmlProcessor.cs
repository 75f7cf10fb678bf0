/*
 * Declares an async step that turns a document's HTML into a processed string.
 */
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal interface IHtmlProcessor
    {
        Task<string> Process(string documentId, string html);
    }
}
