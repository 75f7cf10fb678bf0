/*
 * Extends INode with the id and name of a document's emergency and quickguide categories.
 */
using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Contracts.Documents;

public interface IDocumentRef : INode
{
    string EmergencyCategoryId { get; }

    string EmergencyCategoryName { get; }

    string QuickguideCategoryId { get; }

    string QuickguideCategoryName { get; }
}
