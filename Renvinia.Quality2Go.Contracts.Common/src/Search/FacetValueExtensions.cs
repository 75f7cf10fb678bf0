/*
 * Adds collection helpers for FacetValue that match items by their Value string alone and ignore
 * DisplayValue, SortingValue and ExtraData. Both helpers reject a null collection or a null item
 * with ArgumentNullException before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public static class FacetValueExtensions
    {
        public static bool ContainsFacetValue(this ICollection<FacetValue> facetValues, FacetValue facetValue)
        {
            if (facetValues == null)
            {
                throw new ArgumentNullException(nameof(facetValues));
            }

            if (facetValue == null)
            {
                throw new ArgumentNullException(nameof(facetValue));
            }

            // Two instances with different display text but the same Value count as present.
            return facetValues.Any(fv => fv.Value == facetValue.Value);
        }

        public static void RemoveFacetValue(this ICollection<FacetValue> facetValues, FacetValue facetValue)
        {
            if (facetValues == null)
            {
                throw new ArgumentNullException(nameof(facetValues));
            }

            if (facetValue == null)
            {
                throw new ArgumentNullException(nameof(facetValue));
            }

            // Matches are copied with ToArray before removal, because removing while the live
            // Where query is enumerated would invalidate the enumerator; every item that shares
            // the Value is removed.
            foreach (var value in facetValues.Where(fv => fv.Value == facetValue.Value).ToArray())
            {
                facetValues.Remove(value);
            }
        }
    }

}
