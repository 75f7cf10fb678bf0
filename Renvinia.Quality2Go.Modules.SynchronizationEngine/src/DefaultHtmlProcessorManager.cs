/*
 * Runs a document's HTML through the processors in the order they were passed, so each one gets
 * the previous one's output. Each call runs on the thread pool through Task.Run. With no
 * processors the HTML comes back unchanged.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;
    using global::System.Linq;
    using global::System.Threading.Tasks;

    internal class DefaultHtmlProcessorManager : IHtmlProcessorManager
    {
        private readonly IHtmlProcessor[] _htmlProcessors;

        public DefaultHtmlProcessorManager(params IHtmlProcessor[] htmlProcessors)
            => this._htmlProcessors = htmlProcessors;

        public async Task<String> Process(String documentId, String html)
        {
            foreach (var processor in this._htmlProcessors)
            {
                html = await Task.Run(() => processor.Process(documentId, html)).ConfigureAwait(false);
            }

            return html;
        }
    }
}
