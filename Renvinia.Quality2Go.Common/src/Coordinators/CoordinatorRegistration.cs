/*
 * Pairs a page type with the coordinator type to create for it. Null types are rejected, and so
 * are coordinator types that do not implement ICoordinator. The generic subclass builds the pair
 * from its type arguments.
 */
using System;

namespace Renvinia.Quality2Go.Common.Coordinators
{
    public class CoordinatorRegistration
    {
        public Type CoordinatorType { get; }
        public Type PageType { get; }

        public CoordinatorRegistration(Type pageType, Type coordinatorType)
        {
            PageType = pageType ?? throw new ArgumentNullException(nameof(pageType));
            CoordinatorType = coordinatorType ?? throw new ArgumentNullException(nameof(coordinatorType));

            // The check is done at runtime because the generic subclass puts no constraint on
            // TCoordinator.
            if (!typeof(ICoordinator).IsAssignableFrom(CoordinatorType))
                throw new ArgumentOutOfRangeException(nameof(coordinatorType), $"Parameter must be assigntable to '{typeof(ICoordinator).FullName}'.");
        }
    }

    public class CoordinatorRegistration<TPage, TCoordinator> : CoordinatorRegistration
    {
        public CoordinatorRegistration()
            : base(typeof(TPage), typeof(TCoordinator))
        {
        }
    }
}
