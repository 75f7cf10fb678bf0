namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>Sync flag columns of the collection table.</summary>
    internal static class TableColumns
    {
        public const string Sync = "sync";
        public const string PubSync = "pubsync";
        public const string FavoriteSync = "favoritesync";
    }
}
