/*
 * Fluent helpers that grow a term into AND or OR combinations and test whether a facet name
 * appears anywhere in a term tree. Each combination puts the receiver first, so a.And(b, c) passes
 * a, b and c in that order.
 */
using System;
using System.Linq;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public static class TermExtensions
    {
        public static Term And(this Term term, params Term[] terms)
        {
            if (term == null)
            {
                throw new ArgumentNullException(nameof(term));
            }

            // The receiver is null-checked, but terms is not; with no extra terms the result wraps
            // only the receiver.
            return Term.And(new[] { term }.Concat(terms));
        }

        public static Term AndMatch(this Term term, WellKnownFacetName facetName, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            // Adds a single facet match, so x.AndMatch(f, v) equals x.And(Term.Match(f, v)).
            return term.And(new FacetTerm(facetName, value, @operator));
        }

        public static Term AndMatch(this Term term, string facetName, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            return term.And(new FacetTerm(facetName, value, @operator));
        }

        public static Term Or(this Term term, params Term[] terms)
        {
            if (term == null)
            {
                throw new ArgumentNullException(nameof(term));
            }

            // OrTerm keeps its list as given, so OR(a, b).Or(c) gives OR(OR(a, b), c).
            return Term.Or(new[] { term }.Concat(terms));
        }

        public static Term OrMatch(this Term term, WellKnownFacetName facetName, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            return term.Or(new FacetTerm(facetName, value, @operator));
        }

        public static Term OrMatch(this Term term, string facetName, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            return term.Or(new FacetTerm(facetName, value, @operator));
        }

        public static bool UsesFacet(this Term term, string facetName)
        {
            if (term == null)
            {
                throw new ArgumentNullException(nameof(term));
            }

            var usesFacet = false;
            // Every node in the tree reaches the visitor, and only FacetTerm nodes are checked.
            // The flag is ORed, so one match anywhere makes the result true; the walk does not
            // stop after a hit.
            term.Visit(t =>
            {
                if (t is not FacetTerm facetTerm)
                {
                    return;
                }

                usesFacet |= facetTerm.FacetName == facetName;
            });


            return usesFacet;
        }

        public static bool UsesFacet(this Term term, WellKnownFacetName facetName)
        {
            // The cast uses the implicit string operator, so the comparison is by Name.
            return UsesFacet(term, (string)facetName);
        }
    }

}
