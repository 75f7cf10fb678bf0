/*
 * Declares an async entry point that turns a document's HTML into a processed string.
 */
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal interface IHtmlProcessorManager
    {
        Task<string> Process(string documentId, string html);
    }
}
