/*
 * Finds the coordinator registered for a page and creates it with the supplied factory, returning
 * null when no registration matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Common.Coordinators
{
    public class DefaultCoordinatorResolver : ICoordinatorResolver
    {
        private readonly Func<Type, ICoordinator> _coordinatorFactory;
        private readonly ILookup<Type, CoordinatorRegistration> _registrations;

        public DefaultCoordinatorResolver(Func<Type, ICoordinator> coordinatorFactory, IEnumerable<CoordinatorRegistration> registrations)
        {
            _coordinatorFactory = coordinatorFactory ?? throw new ArgumentNullException(nameof(coordinatorFactory));
            _registrations = (registrations ?? throw new ArgumentNullException(nameof(registrations))).ToLookup(r => r.PageType);
        }

        public ICoordinator TryResolveCoordinatorFor(object page)
        {
            // The lookup uses the exact runtime type, so a derived page does not match a
            // registration for its base type. When a page type has duplicate registrations, the
            // first one wins.
            var registration = _registrations[page.GetType()].FirstOrDefault();

            if (registration != null)
            {
                return _coordinatorFactory(registration.CoordinatorType);
            }

            return null;
        }
    }
}
