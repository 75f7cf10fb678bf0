/*
 * Queries organizations in five scopes: all, a single one by id, the children of a parent, the
 * roots, or those synced for one OrganizationSyncType. Every scope except the single organization
 * comes as a live DynamicData change set keyed by string id, with an out first-load observable.
 * All, parent children and synced also have a one-shot async fetch.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;

namespace Renvinia.Quality2Go.Contracts.Documents;

public interface IOrganizationProvider
{
    IObservable<IChangeSet<IOrganization, string>> ConnectAllOrganizations(out IObservable<Unit> firstLoad);
    /// <summary>
    /// Emits the organization itself rather than a change set, so it has no firstLoad signal.
    /// </summary>
    IObservable<IOrganization> ConnectOrganization(string organizationId);
    IObservable<IChangeSet<IOrganization, string>> ConnectOrganizations(string parentOrganizationId, out IObservable<Unit> firstLoad);
    IObservable<IChangeSet<IOrganization, string>> ConnectRootOrganizations(out IObservable<Unit> firstLoad);
    IObservable<IChangeSet<IOrganization, string>> ConnectSyncedOrganizations(OrganizationSyncType syncType, out IObservable<Unit> firstLoad);
    Task<IReadOnlyCollection<IOrganization>> GetAllOrganizationsAsync();
    Task<IReadOnlyCollection<IOrganization>> GetOrganizationsAsync(string parentOrganizationId);
    Task<IReadOnlyCollection<IOrganization>> GetSyncedOrganizationsAsync(OrganizationSyncType organizationSyncType);

    /// <summary>
    /// Sets the synced organizations of particular type to be only the organizations outlined.
    /// </summary>
    /// <param name="organizationsToSync">The organizations to sync.</param>
    /// <param name="syncType">Type of the sync.</param>
    Task SetSyncedOrganizationsAsync(IEnumerable<string> organizationsToSync, OrganizationSyncType syncType);
}
