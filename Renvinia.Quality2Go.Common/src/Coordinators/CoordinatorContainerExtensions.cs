using System;

using DryIoc;
using Prism.Ioc;

namespace Renvinia.Quality2Go.Common.Coordinators
{
    public static class CoordinatorContainerExtensions
    {

        /// <summary>
        /// Registers a Coordinator by registering the type of the TCoordinator in the IContainerRegistry and linking the TPage type with the TCoordinator.
        /// </summary>
        /// <param name="containerRegistry">The <see cref="IContainerRegistry"/> this is extending.</param>
        /// <typeparam name="TCoordinator">The type of Coordinator this will be registered as.</typeparam>
        /// <typeparam name="TPage">The type of Page to associate with this Coordinator.</typeparam>
        /// <exception cref="T:System.ArgumentNullException">Thrown when the containerRegistry parameter is <see langword="null" />.</exception>
        public static void RegisterCoordinator<TCoordinator, TPage>(this IContainerRegistry containerRegistry)
            where TCoordinator : ICoordinator
        {
            // The coordinator itself is registered as transient by default, while the
            // page-to-coordinator link is stored as an additional instance so that every
            // registration can be resolved as a collection.
            if (containerRegistry == null)
                throw new ArgumentNullException(nameof(containerRegistry));

            containerRegistry.Register<TCoordinator>();

            // The registration is stored under its base type so the resolver receives all
            // registrations as one enumerable.
            containerRegistry.RegisterAdditionalInstance<CoordinatorRegistration>(new CoordinatorRegistration<TPage, TCoordinator>());
        }
    }
}
