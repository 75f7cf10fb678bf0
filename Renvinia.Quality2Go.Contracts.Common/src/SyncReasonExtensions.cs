namespace Renvinia.Quality2Go.Contracts.Common
{
    public static class SyncReasonExtensions
    {
        /// <summary>
        /// True when the reason has a flag that include covers and exclude does not.
        /// </summary>
        public static bool Filter(this SyncReason reason, SyncReason include, SyncReason exclude) =>
            (reason & include & ~exclude) != SyncReason.None;
    }
}
