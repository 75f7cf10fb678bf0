/*
 * Describes a searchable facet: its name, the values it can take and whether it allows full-text
 * search.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;

    public class Facet
    {
        public Facet(string name, IEnumerable<FacetValue> potentialValues, bool supportsFullTextSearch = false)
        {
            // Blank and whitespace names are rejected too, still with ArgumentNullException.
            if (String.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            this.Name = name;
            // The values are copied into an immutable list, and a null sequence throws.
            this.PotentialValues = potentialValues?.ToImmutableList() ?? throw new ArgumentNullException(nameof(potentialValues));
            this.SupportsFullTextSearch = supportsFullTextSearch;
        }

        public string Name { get; }

        public IReadOnlyCollection<FacetValue> PotentialValues { get; }

        public bool SupportsFullTextSearch { get; }

        /// <summary>
        /// Same as the constructor, including its argument checks.
        /// </summary>
        public static Facet FromValues(string name, IEnumerable<FacetValue> potentialValues, bool supportsFullTextSearch = false) => new Facet(name, potentialValues, supportsFullTextSearch);
    }
}
