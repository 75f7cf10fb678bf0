using Renvinia.Quality2Go.Contracts.Documents;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal interface ISyncOrganizationProvider : IOrganizationProvider
    {
        /// <summary>
        /// This method will be called by the synchronization service to fetch the organizations that should be synced. It is a responsibility of the service to call this method before synchronization of relevant organizations.
        /// </summary>
        /// <param name="organizationsToSyncUpdater">The sync service calls this first with the current organizations to sync. The callback then has the opportunity to return a sets of added organizations (organizations that should be synced in addition to the current organizations). The list can be empty, but not null.</param>
        /// <param name="syncType">The sync type to update.</param>
        Task UpdateSyncedOrganizationsAsync(Func<IReadOnlyCollection<string> /* IDs */, IEnumerable<string>>? organizationsToSyncUpdater, OrganizationSyncType syncType);
    }
}
