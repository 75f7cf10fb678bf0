using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Documents;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal interface ISyncDocumentProvider : IDocumentProvider
    {
        /// <summary>
        /// This method will be called by the synchronization service to fetch the documents that should be synced. It is a responsibility of the service to call this method before synchronization of relevant documents.
        /// </summary>
        /// <param name="documentsToSyncUpdater">The sync service calls this first with the current documents to sync. The callback then has the opportunity to return a set of added documents (documents that should be sync in addition to the current set). The list can be empty, but not null.</param>
        /// <param name="relationType">The relation type that the property should be updated for.</param>
        Task UpdateSyncedDocumentsAsync(Func<IReadOnlyCollection<(string Id, string FilePath)>, IEnumerable<(string Id, string FilePath)>> documentsToSyncUpdater, int relationType);
    }
}
