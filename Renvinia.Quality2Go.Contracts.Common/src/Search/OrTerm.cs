/*
 * Represents a disjunction of search terms. It copies the given terms into a read-only list,
 * prints them as OR(...) and walks its subtree for visitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public class OrTerm : Term
    {
        public OrTerm(IEnumerable<Term> terms)
        {
            if (terms == null)
            {
                throw new ArgumentNullException(nameof(terms));
            }

            // ToList takes a snapshot, so later changes to the source sequence do not alter this
            // term; null elements are not rejected, and nested ORs are kept as given rather than
            // flattened.
            Terms = terms.ToList();
        }

        public IReadOnlyCollection<Term> Terms { get; }

        public override string ToString()
        {
            if (!Terms.Any())
            {
                return "OR(TRUE)";
            }

            return $"OR({string.Join(", ", Terms)})";
        }

        public override void Visit(Action<Term> visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            // The walk is pre-order: the visitor sees this node before each child, and each child
            // recurses with the same visitor, so nested terms are reached too.
            visitor(this);
            foreach (var term in Terms)
            {
                term.Visit(visitor);
            }
        }
    }

}
