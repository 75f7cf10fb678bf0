/*
 * Empty IDocumentOption marker that callers tell apart from DocumentFound by type.
 */
namespace Renvinia.Quality2Go.Contracts.Documents;

public class DocumentNotFound : IDocumentOption
{
}
