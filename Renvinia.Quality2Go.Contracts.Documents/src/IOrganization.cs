using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;

namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// An organization node in a parent/child tree; ParentId links to its parent.
/// </summary>
public interface IOrganization
{
    string Id { get; }
    bool IsRegion { get; }
    string Name { get; }
    string ParentId { get; }

    IObservable<IChangeSet<IOrganization, string>> ConnectChildren(out IObservable<Unit> firstLoad);

    Task<IReadOnlyCollection<IOrganization>> GetChildrenAsync();

    /// <summary>
    /// Each sync type is tracked independently, so an organization can be synced for several at
    /// once.
    /// </summary>
    bool IsSynced(OrganizationSyncType syncType);
}

/// <summary>
/// Numeric values are explicit so stored or serialized values stay stable if members are reordered.
/// </summary>
public enum OrganizationSyncType
{
    /// <summary>
    /// Gets or sets the organizations synced because they contain users valid for.
    /// </summary>
    ValidFor = 0,

    /// <summary>
    /// Gets or sets the organizations synced to the device because they are published from the organization.
    /// </summary>
    PublishedBy = 1,

    /// <summary>
    /// Gets or sets the organizations synced because a collection within the organization has been selected.
    /// </summary>
    CollectionsPublishedBy = 2
}
