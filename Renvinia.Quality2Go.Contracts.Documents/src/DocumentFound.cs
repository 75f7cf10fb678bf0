/*
 * IDocumentOption result that carries a settable IDocument, the type ConnectToDocument streams.
 */
namespace Renvinia.Quality2Go.Contracts.Documents;

public class DocumentFound : IDocumentOption
{
    public DocumentFound(IDocument document)
    {
        Document = document;
    }
    public IDocument Document { get; set; }
}
