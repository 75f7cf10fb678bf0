/*
 * Base class for Prism modules that need a logger. The synchronous Prism hook OnInitialized starts
 * the overridable OnInitializedAsync and passes its task to LogErrorsAndSilence, tagged with the
 * module's full type name, so subclasses put their asynchronous setup in OnInitializedAsync.
 */
using System;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Modularity;
using Serilog;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public abstract class ModuleBase : IModule
    {
        protected ILogger Logger { get; }

        protected ModuleBase(ILogger logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public virtual async void OnInitialized(IContainerProvider containerProvider)
        {
            // The task is not awaited here, so Prism's call returns without waiting for the
            // asynchronous initialization.
            OnInitializedAsync(containerProvider).LogErrorsAndSilence(Logger, $"Exception occurred initializing module {GetType().FullName}.");
        }

        public virtual async Task OnInitializedAsync(IContainerProvider containerProvider)
        {
        }

        public virtual void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
