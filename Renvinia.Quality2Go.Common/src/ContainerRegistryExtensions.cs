/*
 * Registers extra DryIoc implementations of a service type through Prism's container registry.
 * AppendNotKeyed keeps any existing registration and adds the new one beside it, rather than
 * replacing it or throwing.
 */
using DryIoc;
using Prism.DryIoc;
using Prism.Ioc;

namespace Renvinia.Quality2Go.Common
{
    public static class ContainerRegistryExtensions
    {
        public static void RegisterAdditionalInstance<TInterface>(this IContainerRegistry containerRegistry, TInterface instance) =>
            containerRegistry.GetContainer().UseInstance(instance, IfAlreadyRegistered.AppendNotKeyed);

        public static void RegisterAdditional<TInterface, TImplementation>(this IContainerRegistry containerRegistry) where TImplementation : TInterface =>
            containerRegistry.GetContainer().Register<TInterface, TImplementation>(ifAlreadyRegistered: IfAlreadyRegistered.AppendNotKeyed);
    }
}
