/*
 * Empty IDocumentOption marker, told apart from DocumentFound and DocumentNotFound by type.
 */
namespace Renvinia.Quality2Go.Contracts.Documents;

public class SynchronizationInProgress : IDocumentOption
{
}
