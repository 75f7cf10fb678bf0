using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	public static class OrganizationalAffiliationsExtensions
	{
		/// <summary>
		///     Get the primary last level together with the secondary last levels.
		///     This makes it easy to go through all me levels in queries
		///     using `Any` or in-memory using `Union`/`Concat`.
		/// </summary>
		public static IEnumerable<string> GetLastLevels(this IOrganizationalAffiliations orgAff) {
			var primary = orgAff.GetLastPrimaryLevel();
			// Without a primary last level nothing is yielded, not even the secondaries.
			if (primary != null) {
				// Always show the primary last level
				yield return primary;

				// Show secondary last levels if they exist
				foreach (var secondaryLastLevel in orgAff.Secondaries
					.Select(s => s?.Levels?.LastOrDefault())
					.Where(l => !string.IsNullOrWhiteSpace(l))) {
					yield return secondaryLastLevel;
				}
			}
		}

		/// <summary>
		/// Returns null when the affiliation, primary, its levels or the last level is null or
		/// whitespace.
		/// </summary>
		public static string GetLastPrimaryLevel(this IOrganizationalAffiliations orgAff)
			=> orgAff?.Primary?.Levels?.LastOrDefault() is { } l && !string.IsNullOrWhiteSpace(l)
				? l
				: null;
	}
}
