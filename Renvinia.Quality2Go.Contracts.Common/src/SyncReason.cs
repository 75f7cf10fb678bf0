using System;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// Describes the reason for performing a sync typically managed by the sync coordinator
    /// 
    /// So that other clients can communicate with the sync coordinator instead of doing it
    /// themselves when needed. That way the necessity that something is being synced
    /// doesn't have to be retrieved from multiple places.
    ///
    /// Products may also decide that their own sync reason happened and sync those specific
    /// products as well - it all depends how much effect that change would have in the
    /// general flow of the app. Perhaps sending a favorite to another user should lead
    /// to a complete sync of the app - that way the user will see any new favorites
    ///
    /// All of these are additive - all wishes are taken into account
    /// </summary>
    [Flags]
    public enum SyncReason
    {
        /// <summary>
        /// Bit flags, so several reasons can be combined with | and tested with HasFlag.
        /// </summary>
        DataMissing = 0b_1,

        DataRemoved = 0b_10,

        Login = 0b_100,

        /// <summary>
        /// Logout is declared out of bit order but is still a single unique bit (64).
        /// </summary>
        Logout = 0b_100_0000,

        Periodic = 0b_1000,

        Startup = 0b_1_0000,

        /// <summary>
        /// This reason usually indicates a search or manual sync action triggered by the user
        /// </summary>
        Manual = 0b_10_0000,

        /// <summary>
        /// This reason usually indicates a sync initiated by a premade background sync when the app is
        /// suspended, for example when it is minimized
        /// </summary>
        Background = 0b_1000_0000,

        /// <summary>
        /// 255 covers all eight reasons above, so All.HasFlag(x) is true for every single reason.
        /// </summary>
        All = 0b_1111_1111,
        /// <summary>
        /// Zero; HasFlag(None) is always true, so test for None with equality.
        /// </summary>
        None = 0b_0000_0000,
        /// <summary>
        /// All except DataMissing (1) and DataRemoved (2): 255 - 3 = 252.
        /// </summary>
        NonDataRelated = 0b_1111_1100
    }
}
