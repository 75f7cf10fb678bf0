/*
 * Stores the app's selected environment in a named preference scope and switches it. A switch
 * clears the platform's default preferences and secure storage while keeping the debug-menu flag,
 * stores the new value, then notifies subscribers. Each subscriber of ConnectSwitchingEnvironment
 * receives an IEnvironmentSwitching holding its own completion signal and a shared task that
 * completes once every subscriber has reported. StartAsync must run exactly once, before the
 * public SwitchEnvironmentAsync; a switch made during start stores the value but notifies no one.
 */
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class DefaultEnvironmentManager : IEnvironmentManager, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IScopedPreferences _preferences;
        private readonly IPreferences _rootPreferences;
        private bool _hasStarted;

        public AppEnvironment CurrentEnvironment
        {
            get
            {
                // The parse ignores case; a missing or unparsable value reads as Production.
                var str = _preferences.GetString(nameof(CurrentEnvironment));

                if (System.Enum.TryParse(str, true, out AppEnvironment parseResult))
                {
                    return parseResult;
                }

                return AppEnvironment.Production;
            }

            private set { _preferences.Set(nameof(CurrentEnvironment), value.ToString()); }
        }

        /// <summary>
        /// Replaced atomically through ImmutableInterlocked, so a loop over this field walks one
        /// snapshot, and subscribers that join during a notification are not part of it.
        /// </summary>
        private ImmutableList<IObserver<IEnvironmentSwitching>> _environmentSwitchingHandlers = ImmutableList<IObserver<IEnvironmentSwitching>>.Empty;

        public DefaultEnvironmentManager(IPreferences preferences, ILogger logger)
        {
            _rootPreferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _preferences = preferences.WithSharedName(nameof(DefaultEnvironmentManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IObservable<IEnvironmentSwitching> ConnectSwitchingEnvironment()
        {
            return Observable.Create<IEnvironmentSwitching>(o =>
            {
                // Each subscription adds its observer; disposing the subscription removes it
                // again.
                ImmutableInterlocked.Update(ref _environmentSwitchingHandlers, l => l.Add(o));
                return System.Reactive.Disposables.Disposable.Create(() =>
                {
                    ImmutableInterlocked.Update(ref _environmentSwitchingHandlers, l => l.Remove(o));
                });
            });
        }

        /// <summary>
        /// Only call for disposing of the all. 
        /// </summary>
        public void Dispose()
        {
            // Completes each subscriber, then drops them all.
            foreach (var h in _environmentSwitchingHandlers)
            {
                h.OnCompleted();
            }
            _environmentSwitchingHandlers = ImmutableList<IObserver<IEnvironmentSwitching>>.Empty;
        }

        public async Task StartAsync(AppEnvironment? initialEnvironment = AppEnvironment.Production)
        {
            // The lock makes the start-once check and the flag update one step, so a second or
            // concurrent call throws.
            lock (this)
            {
                if (_hasStarted)
                {
                    throw new InvalidOperationException("Component can only be started once.");
                }
                _hasStarted = true;
            }

            // With nothing stored the current value reads Production, so any other non-null value
            // causes a switch that clears preferences.
            if (initialEnvironment is AppEnvironment environmentFromRegistry && environmentFromRegistry != CurrentEnvironment)
            {
                await SwitchEnvironmentAsync(initialEnvironment.Value, false, true).ConfigureAwait(false);

            }
        }

        public Task SwitchEnvironmentAsync(AppEnvironment environment, bool force)
        {
            lock (this)
            {
                if (!_hasStarted)
                {
                    throw new InvalidOperationException("Environment cannot be switch prior to starting the component.");
                }
            }
            // Calls the private overload with isStartCall false, so subscribers are notified.
            return SwitchEnvironmentAsync(environment, force, false);
        }

        async Task SwitchEnvironmentAsync(AppEnvironment environment, bool force, bool isStartCall)
        {
            if (!environment.IsValueDefined())
            {
                throw new ArgumentOutOfRangeException(nameof(environment));
            }

            // Switching to the current environment without force changes nothing and clears
            // nothing.
            if (CurrentEnvironment == environment && !force)
            {
                return;
            }

            // Clearing runs before the new value is written, so the clearing cannot remove it.
            ClearAllPreferences();

            CurrentEnvironment = environment;

            try
            {
                if (!isStartCall)
                {
                    // The notification task is not awaited, so the switch returns before the
                    // handlers finish.
                    ReportEnvironmentSwitchingAsync().LogErrorsAndSilence(_logger, "Exception occurred reporting environment switch.");
                }
            }
            catch (Exception e)
            {
                // On failure the scoped preferences are cleared, subscribers are notified and
                // awaited, and the exception is rethrown.
                _logger.Fatal(e, "Exception occurred switching environment. Resetting.");
                _preferences.Clear();
                await ReportEnvironmentSwitchingAsync().ConfigureAwait(false);
                throw;
            }
        }

        void ClearAllPreferences()
        {
            try
            {
                // The debug-menu flag is read before the wipe and written back afterwards, so it
                // survives the switch.
                var debugMenu = _rootPreferences.ShowDebugMenu();
                Xamarin.Essentials.Preferences.Clear();
                Xamarin.Essentials.SecureStorage.RemoveAll();
                _rootPreferences.ShowDebugMenu(debugMenu);
            }
            catch (Xamarin.Essentials.NotImplementedInReferenceAssemblyException)
            {
                // Occurs only when a test creates an instance of this class, because the test is the one that runs too early, 
                // it means dotnet is running the test, and not the UWP app, causing this issue.
            }
        }

        async Task ReportEnvironmentSwitchingAsync()
        {
            var switchHandlers = new System.Collections.Generic.List<Task>();
            var tcsAllHandlersCompleted = new TaskCompletionSource<System.Reactive.Unit>();

            // Each handler gets its own completion source; the method waits until every handler
            // reports, so one that never reports keeps it waiting. With no subscribers, WhenAll
            // completes at once.
            foreach (var h in _environmentSwitchingHandlers)
            {
                var tcs = new TaskCompletionSource<System.Reactive.Unit>();
                switchHandlers.Add(tcs.Task);

                h.OnNext(new EnvironmentSwitching(tcs, tcsAllHandlersCompleted.Task));
            }

            await Task.WhenAll(switchHandlers).ConfigureAwait(false);
            // The shared task completes only after every handler's own task, which lets handlers
            // wait for one another.
            tcsAllHandlersCompleted.TrySetResult(System.Reactive.Unit.Default);
        }

        class EnvironmentSwitching : IEnvironmentSwitching
        {
            readonly TaskCompletionSource<System.Reactive.Unit> _handlerCompleted;
            readonly Task _allHandlersCompleted;

            public EnvironmentSwitching(TaskCompletionSource<System.Reactive.Unit> handlerCompleted, Task allHandlersCompleted)
            {
                _handlerCompleted = handlerCompleted;
                _allHandlersCompleted = allHandlersCompleted;
            }

            public void ReportHandlerCompleted()
            {
                // TrySetResult makes repeated reports harmless.
                _handlerCompleted.TrySetResult(System.Reactive.Unit.Default);
            }

            public Task WhenAllHandlersCompleted()
            {
                // Marks this handler as done first, so a handler awaiting the shared task is not
                // left waiting on itself.
                _handlerCompleted.TrySetResult(System.Reactive.Unit.Default);
                return _allHandlersCompleted;
            }
        }
    }
}
