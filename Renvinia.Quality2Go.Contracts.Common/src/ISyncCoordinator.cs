using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// Runs all registered syncs together and tracks their combined progress, last run time and
    /// prevention state.
    /// </summary>
    public interface ISyncCoordinator
    {
        /// <summary>
        /// True while at least one reason from Prevent is still active.
        /// </summary>
        bool IsPrevented { get; }

        DateTime LastSyncTime { get; }

        ProgressStatus Status { get; }

        /// <summary>
        /// Allows the connector to connect to all sync progress notifications to track the sync progress
        /// and allows a sync to add itself to this list
        /// </summary>
        /// <param name="order">the order that this sync should be done in - order doesn't mater,
        /// but to the user it would most likely make most sense to have the sync done in the front as the first item</param>
        /// <param name="tag">A string describing the sync - for example, "expiration date" - ir "favorites and tabs"</param>
        /// <param name="ignoreForProgressCalculation">A true value won't include this sync in the progress - useful if
        /// the sync is guaranteed to finish within milliseconds, for example checking the login token to see if it's still valid
        /// </param>
        IObservable<Sync> ConnectPerformSync(int order, string tag, bool ignoreForProgressCalculation = false);

        /// <summary>
        /// Emits the new value of IsPrevented whenever prevention starts or ends.
        /// </summary>
        [UsedImplicitly] IObservable<bool> ConnectPreventionChanged();
        
        IObservable<IProgressInfo> ConnectProgressChanged();
        
        /// <summary>
        /// Lists the reasons from Prevent calls that are still active; duplicate reasons may
        /// appear.
        /// </summary>
        [UsedImplicitly] IReadOnlyCollection<string> GetPreventionReasons();

        /// <summary>
        /// Blocks syncing until the returned handle is disposed, so always dispose it or syncing
        /// stays blocked.
        /// </summary>
        [UsedImplicitly] IDisposable Prevent(string reason);

        /// <summary>
        /// Request a sync for shared resources. For example, when the users goes back online after a period with no connection.
        ///
        /// Any sync client can perform any reason - for example, when the product finishes loading it may decide that stale data is
        /// dangerous enough to sync immediately - so it would call the product loading sync by this method.
        /// </summary>
        /// <param name="reason">Reason for sync - all reasons are additive</param>
        Task RequestSyncAsync(SyncReason reason);
    }
}
