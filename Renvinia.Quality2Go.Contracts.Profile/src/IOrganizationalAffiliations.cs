/*
 * Holds one primary organization reference plus a read-only set of secondary ones.
 */
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	public interface IOrganizationalAffiliations
	{
		OrganizationRef Primary { get; }
		IReadOnlyCollection<OrganizationRef> Secondaries { get; }
	}
}
