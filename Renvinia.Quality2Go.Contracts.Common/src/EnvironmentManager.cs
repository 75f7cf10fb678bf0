using System;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// The backend set the app talks to.
    /// </summary>
    public enum AppEnvironment
    {
        Production,
        Test
    }

    public interface IEnvironmentManager
    {
        AppEnvironment CurrentEnvironment { get; }

        /// <summary>
        /// Returns an observable, which can be subscribed to in order to perform logic prior to the switching of the environment.
        /// To report background tasks completed use the handler passed in, but do not <see cref="IEnvironmentSwitching.WhenAllHandlersCompleted"/> or deadlocks may occur
        /// </summary>
        IObservable<IEnvironmentSwitching> ConnectSwitchingEnvironment();

        /// <summary>
        /// Handlers from ConnectSwitchingEnvironment run before the switch; force asks for the
        /// switch even when it would not normally happen.
        /// </summary>
        Task SwitchEnvironmentAsync(AppEnvironment environment, bool force = false);
    }

}
