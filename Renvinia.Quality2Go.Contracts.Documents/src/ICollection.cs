using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// A collection node whose IsSynced reflects whether its documents are kept on this device.
/// </summary>
public interface ICollection : INode
{
    /// <summary>
    /// Gets a value of whether the collection is synced to the current device or not
    /// </summary>
    bool IsSynced { get; }
}
