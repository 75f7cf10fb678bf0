using System.Collections.Generic;
using System.Collections.Immutable;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	/// <summary>
	/// A place in the organization tree given by the ids of its levels, from the top down.
	/// </summary>
	public class OrganizationRef
	{
		public OrganizationRef(params string[] levels) : this((IEnumerable<string>)levels)
		{
		}

		public OrganizationRef(IEnumerable<string> levels)
		{
			Levels = levels?.ToImmutableList() ?? ImmutableList<string>.Empty;
		}

		public IReadOnlyList<string> Levels { get; }
	}
}
