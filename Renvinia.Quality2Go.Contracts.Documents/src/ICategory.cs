using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// A category node in the collections tree; its children come from ICategoryProvider.
/// </summary>
public interface ICategory : INode
{
}
