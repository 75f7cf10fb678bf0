/*
 * Sorting built from a node comparer and order-by properties, both passed unchanged to the base.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    using System.Collections.Generic;

    using ReactiveUI;

    public class ComparerSorting : Sorting
    {
        public ComparerSorting(IComparer<INode> comparer, IEnumerable<OrderByProperty> orderByProperties) : base(comparer, orderByProperties)
        {
        }
    }
}
