// Stand-in for DryIoc (not served by the package registry): registrations, singleton/transient reuse, constructor injection and ResolveMany.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DryIoc
{
    public enum IfAlreadyRegistered
    {
        AppendNotKeyed,
        Throw,
        Keep,
        Replace,
        AppendNewImplementation
    }

    public enum IfUnresolved
    {
        Throw,
        ReturnDefault,
        ReturnDefaultIfNotRegistered
    }

    public interface IReuse
    {
        bool IsSingleton { get; }
    }

    /// <summary>
    /// Only Singleton and Transient reuse exist in this stub; DryIoc itself also offers scoped
    /// reuses such as Reuse.Scoped.
    /// </summary>
    public static class Reuse
    {
        public static readonly IReuse Singleton = new Kind(true);
        public static readonly IReuse Transient = new Kind(false);

        private sealed class Kind : IReuse
        {
            public Kind(bool isSingleton) => IsSingleton = isSingleton;

            public bool IsSingleton { get; }

            public override string ToString() => IsSingleton ? "Singleton" : "Transient";
        }
    }

    public sealed class Rules
    {
        public static readonly Rules Default = new Rules(IfAlreadyRegistered.AppendNotKeyed, false);

        private Rules(IfAlreadyRegistered defaultIfAlreadyRegistered, bool concreteTypeDynamicRegistrations)
        {
            DefaultIfAlreadyRegistered = defaultIfAlreadyRegistered;
            ConcreteTypeDynamicRegistrations = concreteTypeDynamicRegistrations;
        }

        public IfAlreadyRegistered DefaultIfAlreadyRegistered { get; }

        public bool ConcreteTypeDynamicRegistrations { get; }

        public Rules WithDefaultIfAlreadyRegistered(IfAlreadyRegistered value) => new Rules(value, ConcreteTypeDynamicRegistrations);

        public Rules WithConcreteTypeDynamicRegistrations() => new Rules(DefaultIfAlreadyRegistered, true);
    }

    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message) : base(message)
        {
        }
    }

    /// <summary>One registration: an implementation type, a delegate or an instance, with its reuse.</summary>
    public sealed class Factory
    {
        internal readonly object Lock = new object();
        internal readonly Func<IResolver, object> Delegate;
        internal object Instance;
        internal bool HasInstance;

        public Factory(Type implementationType, IReuse reuse = null)
        {
            ImplementationType = implementationType ?? throw new ArgumentNullException(nameof(implementationType));
            Reuse = reuse ?? DryIoc.Reuse.Transient;
        }

        public Factory(Func<IResolver, object> factoryDelegate, IReuse reuse = null)
        {
            Delegate = factoryDelegate ?? throw new ArgumentNullException(nameof(factoryDelegate));
            Reuse = reuse ?? DryIoc.Reuse.Transient;
        }

        public static Factory OfInstance(object instance) =>
            new Factory(_ => instance, DryIoc.Reuse.Singleton) { Instance = instance, HasInstance = true };

        public Type ImplementationType { get; }

        public IReuse Reuse { get; }
    }

    public interface IResolver
    {
        object Resolve(Type serviceType, object serviceKey, IfUnresolved ifUnresolved, object[] args);

        IEnumerable<object> ResolveMany(Type serviceType);
    }

    public interface IRegistrator
    {
        void Register(Factory factory, Type serviceType, object serviceKey, IfAlreadyRegistered? ifAlreadyRegistered);

        bool IsRegistered(Type serviceType, object serviceKey = null);
    }

    public interface IContainer : IResolver, IRegistrator, IDisposable
    {
        Rules Rules { get; }
    }

    public class Container : IContainer
    {
        [ThreadStatic]
        private static HashSet<Type> _building;

        private readonly Dictionary<Type, List<(Factory Factory, object Key)>> _registry = new Dictionary<Type, List<(Factory, object)>>();

        public Container() : this(Rules.Default)
        {
        }

        public Container(Rules rules)
        {
            Rules = rules ?? Rules.Default;
        }

        public Rules Rules { get; }

        public void Register(Factory factory, Type serviceType, object serviceKey, IfAlreadyRegistered? ifAlreadyRegistered)
        {
            if (factory.ImplementationType != null && !serviceType.IsAssignableFrom(factory.ImplementationType))
                throw new ContainerException($"{factory.ImplementationType} does not implement {serviceType}.");

            lock (_registry)
            {
                if (!_registry.TryGetValue(serviceType, out var list))
                    _registry[serviceType] = list = new List<(Factory, object)>();

                // Here a keyed registration silently replaces any earlier one with the same key,
                // whatever IfAlreadyRegistered says. DryIoc itself throws on a duplicate key under
                // the default AppendNotKeyed rule.
                if (serviceKey != null)
                {
                    list.RemoveAll(e => Equals(e.Key, serviceKey));
                    list.Add((factory, serviceKey));
                    return;
                }

                var existing = list.Where(e => e.Key == null).ToList();
                switch (ifAlreadyRegistered ?? Rules.DefaultIfAlreadyRegistered)
                {
                    case IfAlreadyRegistered.Throw when existing.Count > 0:
                        throw new ContainerException($"{serviceType} is already registered.");
                    case IfAlreadyRegistered.Keep when existing.Count > 0:
                        return;
                    case IfAlreadyRegistered.Replace:
                        list.RemoveAll(e => e.Key == null);
                        break;
                    case IfAlreadyRegistered.AppendNewImplementation
                        when factory.ImplementationType != null && existing.Any(e => e.Factory.ImplementationType == factory.ImplementationType):
                        return;
                }

                list.Add((factory, null));
            }
        }

        public bool IsRegistered(Type serviceType, object serviceKey = null) => FindFactory(serviceType, serviceKey) != null;

        public object Resolve(Type serviceType, object serviceKey, IfUnresolved ifUnresolved, object[] args)
        {
            try
            {
                var factory = FindFactory(serviceType, serviceKey);
                if (factory != null)
                    return Create(factory, args);

                if (serviceKey == null && TryResolveWrapper(serviceType, out var wrapped))
                    return wrapped;

                if (serviceKey == null && ifUnresolved != IfUnresolved.ReturnDefaultIfNotRegistered && IsAutoConcrete(serviceType))
                    return Construct(serviceType, args);
            }
            catch (ContainerException) when (ifUnresolved == IfUnresolved.ReturnDefault)
            {
                return null;
            }

            if (ifUnresolved == IfUnresolved.Throw)
                throw new ContainerException($"Unable to resolve {serviceType}{(serviceKey == null ? "" : $" with key '{serviceKey}'")}: it is not registered.");

            return null;
        }

        /// <summary>
        /// This stub builds every instance at once and returns a list. DryIoc's ResolveMany by
        /// default returns a lazy enumerable that creates the instances as it is iterated.
        /// </summary>
        public IEnumerable<object> ResolveMany(Type serviceType)
        {
            List<Factory> factories;
            lock (_registry)
            {
                factories = _registry.TryGetValue(serviceType, out var list)
                    ? list.Select(e => e.Factory).ToList()
                    : new List<Factory>();
            }

            return factories.Select(f => Create(f, null)).ToList();
        }

        /// <summary>
        /// This only forgets the registrations. DryIoc's Dispose also disposes the disposable
        /// singletons it created, which this stub leaves alive.
        /// </summary>
        public void Dispose()
        {
            lock (_registry)
            {
                _registry.Clear();
            }
        }

        /// <summary>
        /// When a service has several default registrations, the stub resolves the last one. DryIoc
        /// with its default rules throws instead, because it expects a single default registration.
        /// </summary>
        private Factory FindFactory(Type serviceType, object serviceKey)
        {
            lock (_registry)
            {
                if (!_registry.TryGetValue(serviceType, out var list))
                    return null;

                // The last registration wins, as with Prism's container rules.
                return list.LastOrDefault(e => Equals(e.Key, serviceKey)).Factory;
            }
        }

        private object Create(Factory factory, object[] args)
        {
            if (!factory.Reuse.IsSingleton)
                return Produce(factory, args);

            lock (factory.Lock)
            {
                if (!factory.HasInstance)
                {
                    factory.Instance = Produce(factory, args);
                    factory.HasInstance = true;
                }

                return factory.Instance;
            }
        }

        private object Produce(Factory factory, object[] args) =>
            factory.Delegate != null ? factory.Delegate(this) : Construct(factory.ImplementationType, args);

        private bool IsAutoConcrete(Type type) =>
            Rules.ConcreteTypeDynamicRegistrations
            && type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && !type.IsArray
            && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructors().Length > 0
            && !IsFrameworkType(type);

        // Framework classes (System.*, Xamarin.Forms pages and views) are never built on demand, e.g. NavigationPage(Page root).
        private static bool IsFrameworkType(Type type) =>
            type.Namespace != null && (type.Namespace == "System" || type.Namespace.StartsWith("System.", StringComparison.Ordinal))
            || type.Assembly.GetName().Name.StartsWith("Xamarin.Forms", StringComparison.Ordinal);

        private bool IsResolvable(Type type)
        {
            if (FindFactory(type, null) != null || IsAutoConcrete(type) || IsSelf(type))
                return true;

            if (type.IsArray)
                return true;

            if (!type.IsGenericType)
                return false;

            var definition = type.GetGenericTypeDefinition();
            return definition == typeof(IEnumerable<>)
                || (definition == typeof(Func<>) || definition == typeof(Lazy<>)) && IsResolvable(type.GetGenericArguments()[0]);
        }

        private bool IsSelf(Type type) =>
            type == typeof(IContainer) || type == typeof(IResolver) || type == typeof(IRegistrator) || type.IsInstanceOfType(this) && typeof(Container).IsAssignableFrom(type);

        private bool TryResolveWrapper(Type type, out object result)
        {
            result = null;
            if (IsSelf(type))
                result = this;
            else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = ResolveMany(itemType).ToList();
                var array = Array.CreateInstance(itemType, items.Count);
                for (var i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                result = array;
            }
            else if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Func<>) || type.GetGenericTypeDefinition() == typeof(Lazy<>)))
            {
                var method = type.GetGenericTypeDefinition() == typeof(Func<>) ? nameof(MakeFunc) : nameof(MakeLazy);
                result = typeof(Container).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(this, null);
            }

            return result != null;
        }

        private Func<T> MakeFunc<T>() => () => (T)Resolve(typeof(T), null, IfUnresolved.Throw, null);

        private Lazy<T> MakeLazy<T>() => new Lazy<T>(() => (T)Resolve(typeof(T), null, IfUnresolved.Throw, null));

        private object Construct(Type type, object[] args)
        {
            args ??= Array.Empty<object>();

            // The public constructor with the most parameters that can all be supplied.
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p =>
                    args.Any(a => p.ParameterType.IsInstanceOfType(a)) || p.IsOptional || IsResolvable(p.ParameterType)));

            // When a type has several public constructors, the stub takes the longest one whose
            // parameters it can fill. DryIoc by default throws unless the type has exactly one
            // public constructor or a constructor-selection rule is set.
            if (constructor == null)
                throw new ContainerException($"Unable to resolve {type}: no public constructor has only resolvable parameters.");

            _building ??= new HashSet<Type>();
            if (!_building.Add(type))
                throw new ContainerException($"Unable to resolve {type}: it depends on itself.");

            try
            {
                var values = constructor.GetParameters().Select(p =>
                {
                    var arg = args.FirstOrDefault(a => p.ParameterType.IsInstanceOfType(a));
                    if (arg != null)
                        return arg;

                    if (p.IsOptional)
                        return Resolve(p.ParameterType, null, IfUnresolved.ReturnDefaultIfNotRegistered, null) ?? p.DefaultValue;

                    return Resolve(p.ParameterType, null, IfUnresolved.Throw, null);
                }).ToArray();

                return constructor.Invoke(values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            finally
            {
                _building.Remove(type);
            }
        }
    }

    public static class Registrator
    {
        public static void Register(this IRegistrator registrator, Type serviceType, Type implementationType, IReuse reuse = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.Register(new Factory(implementationType, reuse), serviceType, serviceKey, ifAlreadyRegistered);

        public static void Register<TService, TImplementation>(this IRegistrator registrator, IReuse reuse = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) where TImplementation : TService =>
            registrator.Register(typeof(TService), typeof(TImplementation), reuse, ifAlreadyRegistered, serviceKey);

        public static void Register<TService>(this IRegistrator registrator, IReuse reuse = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.Register(typeof(TService), typeof(TService), reuse, ifAlreadyRegistered, serviceKey);

        /// <summary>Resolving TService yields whatever the TImplementation registration yields (the same singleton).</summary>
        public static void RegisterMapping<TService, TImplementation>(this IRegistrator registrator,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null, object registeredServiceKey = null) where TImplementation : TService =>
            registrator.Register(new Factory(r => r.Resolve(typeof(TImplementation), registeredServiceKey, IfUnresolved.Throw, null)),
                typeof(TService), serviceKey, ifAlreadyRegistered);

        public static void RegisterDelegate<TService>(this IRegistrator registrator, Func<IResolver, TService> factoryDelegate, IReuse reuse = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.Register(new Factory(r => factoryDelegate(r), reuse), typeof(TService), serviceKey, ifAlreadyRegistered);

        public static void RegisterDelegate(this IRegistrator registrator, Type serviceType, Func<IResolver, object> factoryDelegate, IReuse reuse = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.Register(new Factory(factoryDelegate, reuse), serviceType, serviceKey, ifAlreadyRegistered);

        public static void RegisterInstance(this IRegistrator registrator, Type serviceType, object instance,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.Register(Factory.OfInstance(instance), serviceType, serviceKey, ifAlreadyRegistered);

        public static void RegisterInstance<TService>(this IRegistrator registrator, TService instance,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null) =>
            registrator.RegisterInstance(typeof(TService), instance, ifAlreadyRegistered, serviceKey);

        /// <summary>Like RegisterInstance, but replaces an existing default registration unless told otherwise.</summary>
        public static void UseInstance<TService>(this IRegistrator registrator, TService instance,
            IfAlreadyRegistered ifAlreadyRegistered = IfAlreadyRegistered.Replace, object serviceKey = null) =>
            registrator.RegisterInstance(typeof(TService), instance, ifAlreadyRegistered, serviceKey);

        public static bool IsRegistered<TService>(this IRegistrator registrator, object serviceKey = null) =>
            registrator.IsRegistered(typeof(TService), serviceKey);
    }

    public static class Resolver
    {
        public static T Resolve<T>(this IResolver resolver, IfUnresolved ifUnresolved = IfUnresolved.Throw) =>
            resolver.Resolve(typeof(T), null, ifUnresolved, null) is T result ? result : default;

        public static T Resolve<T>(this IResolver resolver, object serviceKey, IfUnresolved ifUnresolved = IfUnresolved.Throw) =>
            resolver.Resolve(typeof(T), serviceKey, ifUnresolved, null) is T result ? result : default;

        public static object Resolve(this IResolver resolver, Type serviceType, IfUnresolved ifUnresolved = IfUnresolved.Throw) =>
            resolver.Resolve(serviceType, null, ifUnresolved, null);

        public static object Resolve(this IResolver resolver, Type serviceType, object serviceKey, IfUnresolved ifUnresolved = IfUnresolved.Throw) =>
            resolver.Resolve(serviceType, serviceKey, ifUnresolved, null);

        /// <summary>Resolves with extra constructor arguments, matched to parameters by type.</summary>
        public static object Resolve(this IResolver resolver, Type serviceType, object[] args, IfUnresolved ifUnresolved = IfUnresolved.Throw) =>
            resolver.Resolve(serviceType, null, ifUnresolved, args);

        public static IEnumerable<T> ResolveMany<T>(this IResolver resolver) => resolver.ResolveMany(typeof(T)).Cast<T>();
    }
}

namespace ImTools
{
    public static class Lazy
    {
        public static System.Lazy<T> Of<T>(Func<T> valueFactory) => new System.Lazy<T>(valueFactory);
    }
}
