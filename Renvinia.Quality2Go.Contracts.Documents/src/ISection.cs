/*
 * Minimal entry in an IDocument's section list: a string id and name.
 */
namespace Renvinia.Quality2Go.Contracts.Documents;

public interface ISection
{
    string Id { get; }
    string Name { get; }
}
