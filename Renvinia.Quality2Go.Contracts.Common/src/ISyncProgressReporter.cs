using System;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// Receives one participant's progress during a sync run; completing or disposing it ends
    /// that participant's part.
    /// </summary>
    public interface ISyncProgressReporter : IObserver<ProgressInfo>, IDisposable
    {
    }

    /// <summary>
    /// A sync coordinator whose extra registration ends when it is disposed.
    /// </summary>
    public interface IDisposableSyncCoordinator : ISyncCoordinator, IDisposable
    {
    }
}
