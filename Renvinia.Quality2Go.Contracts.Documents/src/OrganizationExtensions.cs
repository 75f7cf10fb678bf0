/*
 * Combines IOrganization.IsSynced over several sync types and returns true when any one matches.
 * The params overload and IsSyncedAtAll, which passes all three enum values, both delegate to the
 * enumerable overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Contracts.Documents;

public static class OrganizationExtensions
{
    public static bool IsSynced(this IOrganization organization, IEnumerable<OrganizationSyncType> syncTypes)
    {
        if (organization == null)
            throw new ArgumentNullException(nameof(organization));
        // A null or empty syncTypes gives false instead of throwing, and Any stops at the first
        // match.
        return syncTypes != null && syncTypes.Any(organization.IsSynced);
    }

    public static bool IsSynced(this IOrganization organization, params OrganizationSyncType[] syncTypes)
        => IsSynced(organization, (IEnumerable<OrganizationSyncType>)syncTypes);

    public static bool IsSyncedAtAll(this IOrganization organization)
        => IsSynced(organization, OrganizationSyncType.CollectionsPublishedBy, OrganizationSyncType.PublishedBy, OrganizationSyncType.ValidFor);
}
