/*
 * Sync order values: the three managers are one below SyncBasedProviderBase (18) and the service
 * is at 20. The derived values follow any change to the base.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal static class SyncModuleSyncOrders
    {
        public const int SyncBasedProviderBase = 19;
        public const int SyncFavoritesManager = SyncBasedProviderBase - 1;
        public const int SyncTasksManager = SyncBasedProviderBase - 1;
        public const int SynchronizationService = 20;
        public const int SyncOrganizationalAffiliationsManager = SyncBasedProviderBase - 1;
    }
}
