/*
 * Leaf search term that compares one facet with a value using an operator, Like unless another is
 * given.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    using System;

    public class FacetTerm : Term
    {
        public FacetTerm(string facetName, object value, FacetQueryTermOperator @operator = FacetQueryTermOperator.Like)
        {
            this.FacetName = facetName;
            // A FacetValue is unwrapped to its raw Value, so terms built from either form hold the
            // same value.
            if (value is FacetValue fv)
                value = fv.Value;
            this.Value = value;
            this.Operator = @operator;
        }

        /// <summary>
        /// The facet name comes from an explicit conversion of the well-known name to string.
        /// </summary>
        public FacetTerm(WellKnownFacetName field, object value, FacetQueryTermOperator @operator) : this((string) field, value, @operator)
        {
        }

        public string FacetName { get; }

        public FacetQueryTermOperator Operator { get; }

        public object Value { get; }

        /// <inheritdoc />
        public override string ToString() => $"FACET({this.FacetName} {this.Operator} {this.Value})";

        public override void Visit(Action<Term> visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            // Has no children, so the visitor sees only this term.
            visitor(this);
        }
    }
}
