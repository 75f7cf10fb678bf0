/*
 * Search term that matches only when all of its child terms match. An empty term prints as
 * AND(TRUE).
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AndTerm : Term
    {
        /// <summary>
        /// The terms are copied into a list, so later changes to the source sequence do not reach
        /// this term.
        /// </summary>
        public AndTerm(IEnumerable<Term> terms) => Terms = (terms ?? throw new ArgumentNullException(nameof(terms))).ToList();

        public IReadOnlyCollection<Term> Terms { get; }

        /// <inheritdoc />
        public override string ToString() => this.Terms.Any() ? "AND(" + String.Join(", ", this.Terms) + ")" : "AND(TRUE)";

        public override void Visit(Action<Term> visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            // Visits depth-first: this term first, then each child in list order.
            visitor(this);
            foreach (var term in this.Terms)
            {
                term.Visit(visitor);
            }
        }
    }
}
