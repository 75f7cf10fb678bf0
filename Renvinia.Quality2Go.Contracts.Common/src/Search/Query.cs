/*
 * Pairs a search Term with a Sorting and lets a bare Term stand wherever a Query is expected,
 * through an implicit conversion that uses the default sorting.
 */
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    public class Query
    {
        public Query(Term term, Sorting sorting = null)
        {
            Term = term;
            // A null sorting falls back to Sorting.ByTitle, so Sorting is never null; Term itself
            // may be null.
            Sorting = sorting ?? Sorting.ByTitle;
        }

        public Sorting Sorting { get; }

        public Term Term { get; }

        public override string ToString()
        {
            // The anonymous type prints as "{ Term = ... }", so Sorting is left out of the text.
            return new { Term }.ToString();
        }

        /// <summary>Converts a <see cref="Term" /> to a <see cref="Query" />.</summary>
        public static implicit operator Query(Term term)
        {
            return new Query(term);
        }
    }

}
