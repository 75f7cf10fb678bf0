/*
 * Base of the search term tree. Static factories build AND, OR and facet-match nodes, and
 * subclasses supply their text form and a visitor walk.
 */
using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public abstract class Term
    {
        public static Term And(params Term[] terms)
        {
            return new AndTerm(terms);
        }

        public static Term And(IEnumerable<Term> terms)
        {
            return new AndTerm(terms);
        }

        public static Term Match(WellKnownFacetName field, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            return new FacetTerm(field, value, @operator);
        }

        public static Term Match(string field, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Default)
        {
            return new FacetTerm(field, value, @operator);
        }

        public static Term MatchTypeAndText(ResultType type, string text)
        {
            // Chains AndMatch onto the type match, so the result is one AND term whose children
            // are the type match followed by the text match.
            return Match(WellKnownFacetNames.Type, type).AndMatch(WellKnownFacetNames.Text, text);
        }

        public abstract override string ToString();

        /// <summary>
        /// Implementations hand each node to the visitor; OrTerm visits itself before its children.
        /// </summary>
        public abstract void Visit(Action<Term> visitor);

        /// <summary>
        /// Both OR forms wrap the terms in one OrTerm, which copies them into a list.
        /// </summary>
        public static Term Or(params Term[] terms)
        {
            return new OrTerm(terms);
        }

        public static Term Or(IEnumerable<Term> terms)
        {
            return new OrTerm(terms);
        }
    }

}
