// Stand-in for Prism.Modularity, Prism.Logging and small Prism interfaces (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Ioc;
using Prism.Modularity;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public interface IActiveAware
    {
        bool IsActive { get; set; }

        event EventHandler IsActiveChanged;
    }
}

namespace Prism.Common
{
    public interface IPageAware
    {
        Xamarin.Forms.Page Page { get; set; }
    }
}

namespace Prism.Logging
{
    public enum Category
    {
        Debug,
        Exception,
        Info,
        Warn
    }

    public enum Priority
    {
        None,
        High,
        Medium,
        Low
    }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    public class DebugLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority) =>
            System.Diagnostics.Debug.WriteLine($"{category.ToString().ToUpperInvariant()}: {message}. Priority: {priority}.");
    }
}

namespace Prism.Services.Dialogs
{
    // Only the namespace is imported by the app; no dialog member is called.
    public interface IDialogService
    {
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    public enum InitializationMode
    {
        WhenAvailable,
        OnDemand
    }

    /// <summary>
    /// Prism's ModuleState also has LoadingTypes and ReadyForInitialization between NotStarted and
    /// Initializing; this stub has only these three states.
    /// </summary>
    public enum ModuleState
    {
        NotStarted,
        Initializing,
        Initialized
    }

    public interface IModuleInfo
    {
        string ModuleName { get; }

        Type ModuleType { get; }

        InitializationMode InitializationMode { get; }

        ModuleState State { get; set; }
    }

    public class ModuleInfo : IModuleInfo
    {
        public ModuleInfo(Type moduleType, string moduleName = null, InitializationMode initializationMode = InitializationMode.WhenAvailable)
        {
            ModuleType = moduleType ?? throw new ArgumentNullException(nameof(moduleType));
            ModuleName = moduleName ?? moduleType.Name;
            InitializationMode = initializationMode;
        }

        public string ModuleName { get; }

        public Type ModuleType { get; }

        public InitializationMode InitializationMode { get; }

        public ModuleState State { get; set; }
    }

    public interface IModuleCatalog
    {
        IEnumerable<IModuleInfo> Modules { get; }

        IModuleCatalog AddModule(IModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<IModuleInfo> _modules = new List<IModuleInfo>();

        public IEnumerable<IModuleInfo> Modules
        {
            get
            {
                lock (_modules)
                    return _modules.ToList();
            }
        }

        public IModuleCatalog AddModule(IModuleInfo moduleInfo)
        {
            lock (_modules)
            {
                if (_modules.Any(m => m.ModuleName == moduleInfo.ModuleName))
                    throw new InvalidOperationException($"A module named '{moduleInfo.ModuleName}' is already in the catalog.");
                _modules.Add(moduleInfo);
            }

            return this;
        }
    }

    public static class ModuleCatalogExtensions
    {
        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog, InitializationMode mode = InitializationMode.WhenAvailable) where T : IModule =>
            catalog.AddModule(new ModuleInfo(typeof(T), null, mode));

        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog, string name, InitializationMode mode = InitializationMode.WhenAvailable) where T : IModule =>
            catalog.AddModule(new ModuleInfo(typeof(T), name, mode));
    }

    public interface IModuleManager
    {
        IEnumerable<IModuleInfo> Modules { get; }

        void Run();

        void LoadModule(string moduleName);
    }

    public class ModuleNotFoundException : InvalidOperationException
    {
        public ModuleNotFoundException(string moduleName) : base($"Module '{moduleName}' is not in the module catalog.")
        {
        }
    }

    /// <summary>
    /// Loads modules in catalog order: first RegisterTypes of every module in the batch, then OnInitialized of each.
    /// </summary>
    public class ModuleManager : IModuleManager
    {
        private readonly IModuleCatalog _catalog;
        private readonly IContainerExtension _container;
        private readonly object _sync = new object();

        public ModuleManager(IModuleCatalog catalog, IContainerExtension container)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public IEnumerable<IModuleInfo> Modules => _catalog.Modules;

        public void Run() =>
            Load(_catalog.Modules.Where(m => m.InitializationMode == InitializationMode.WhenAvailable).ToList());

        /// <summary>Finds the module by its name, or by its type name with or without the "Module" suffix.</summary>
        public void LoadModule(string moduleName)
        {
            var modules = _catalog.Modules.ToList();
            var module = modules.FirstOrDefault(m => m.ModuleName == moduleName)
                ?? modules.FirstOrDefault(m => m.ModuleType.Name == moduleName || m.ModuleType.Name == moduleName + "Module")
                ?? throw new ModuleNotFoundException(moduleName);
            Load(new[] { module });
        }

        private void Load(IReadOnlyList<IModuleInfo> infos)
        {
            List<(IModuleInfo Info, IModule Module)> loaded;
            lock (_sync)
            {
                loaded = infos.Where(i => i.State == ModuleState.NotStarted)
                    .Select(i => (i, (IModule)_container.Resolve(i.ModuleType)))
                    .ToList();
                foreach (var (info, module) in loaded)
                {
                    info.State = ModuleState.Initializing;
                    module.RegisterTypes(_container);
                }
            }

            // Here every module in the batch has registered its types before any OnInitialized
            // runs. Prism's module initializer calls RegisterTypes and then OnInitialized one
            // module at a time.
            foreach (var (info, module) in loaded)
            {
                module.OnInitialized(_container);
                info.State = ModuleState.Initialized;
            }
        }
    }
}
