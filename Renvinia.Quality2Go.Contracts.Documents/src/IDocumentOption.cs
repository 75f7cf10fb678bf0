namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// What ConnectToDocument knows of a document: found, not found, or still synchronizing.
/// </summary>
public interface IDocumentOption
{
}
