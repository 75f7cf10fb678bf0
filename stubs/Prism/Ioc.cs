// Stand-in for Prism.Ioc and Prism.DryIoc (not served by the package registry): container registry/provider over the DryIoc stand-in.
using System;
using System.Linq;
using DryIoc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Ioc;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterInstance(Type type, object instance, string name);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);

        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod);

        bool IsRegistered(Type type);

        bool IsRegistered(Type type, string name);
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, params (Type Type, object Instance)[] parameters);

        object Resolve(Type type, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        void FinalizeExtension();
    }

    public interface IContainerExtension<out TContainer> : IContainerExtension
    {
        TContainer Instance { get; }
    }

    public static class ContainerLocator
    {
        public static IContainerExtension Current { get; private set; }

        public static IContainerProvider Container => Current;

        /// <summary>
        /// This stub runs the factory at once and replaces Current on every call. Prism keeps the
        /// factory and creates the container only when Current is first read.
        /// </summary>
        public static void SetContainerExtension(Func<IContainerExtension> factory) => Current = factory();
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance) => registry.RegisterInstance(typeof(T), instance);

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance, string name) => registry.RegisterInstance(typeof(T), instance, name);

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry) => registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
            registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod) =>
            registry.RegisterSingleton(typeof(T), factoryMethod);

        public static IContainerRegistry Register<T>(this IContainerRegistry registry) => registry.Register(typeof(T), typeof(T));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
            registry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry, string name) where TTo : TFrom =>
            registry.Register(typeof(TFrom), typeof(TTo), name);

        public static IContainerRegistry Register<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod) =>
            registry.Register(typeof(T), factoryMethod);

        public static bool IsRegistered<T>(this IContainerRegistry registry) => registry.IsRegistered(typeof(T));

        /// <summary>Makes the view reachable by name (default: its type name); the view model is found by convention.</summary>
        public static IContainerRegistry RegisterForNavigation(this IContainerRegistry registry, Type viewType, string name = null)
        {
            name ??= viewType.Name;
            PageNavigationRegistry.Register(name, viewType);
            return registry.Register(typeof(object), viewType, name);
        }

        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null) =>
            registry.RegisterForNavigation(typeof(TView), name);

        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            ViewModelLocationProvider.Register(typeof(TView).ToString(), typeof(TViewModel));
            return registry.RegisterForNavigation(typeof(TView), name);
        }
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

        public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);

        public static T Resolve<T>(this IContainerProvider provider, params (Type Type, object Instance)[] parameters) =>
            (T)provider.Resolve(typeof(T), parameters);
    }
}

namespace Prism.DryIoc
{
    public class DryIocContainerExtension : IContainerExtension<IContainer>
    {
        public DryIocContainerExtension(IContainer container)
        {
            Instance = container ?? throw new ArgumentNullException(nameof(container));
        }

        public IContainer Instance { get; }

        public void FinalizeExtension()
        {
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, instance);
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance, string name)
        {
            Instance.RegisterInstance(type, instance, serviceKey: name);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.Register(from, to, Reuse.Singleton);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
        {
            Instance.RegisterDelegate(type, _ => factoryMethod(this), Reuse.Singleton);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to)
        {
            Instance.Register(from, to, Reuse.Transient);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.Register(from, to, Reuse.Transient, serviceKey: name);
            return this;
        }

        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod)
        {
            Instance.RegisterDelegate(type, _ => factoryMethod(this));
            return this;
        }

        public bool IsRegistered(Type type) => Instance.IsRegistered(type);

        public bool IsRegistered(Type type, string name) => Instance.IsRegistered(type, name);

        public object Resolve(Type type) => Instance.Resolve(type);

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters) =>
            Instance.Resolve(type, parameters.Select(p => p.Instance).ToArray());

        public object Resolve(Type type, string name) => Instance.Resolve(type, (object)name);
    }

    public static class PrismIocExtensions
    {
        public static IContainer GetContainer(this IContainerProvider containerProvider) =>
            ((IContainerExtension<IContainer>)containerProvider).Instance;

        public static IContainer GetContainer(this IContainerRegistry containerRegistry) =>
            ((IContainerExtension<IContainer>)containerRegistry).Instance;
    }
}
