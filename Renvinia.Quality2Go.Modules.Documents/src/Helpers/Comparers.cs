/*
 * Supplies culture-aware title comparers for sorting nodes, and collections reuse the node
 * ordering.
 */
using System.Collections.Generic;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;

namespace Renvinia.Quality2Go.Modules.Documents.Helpers
{
    internal static class Comparers
    {
        /// <summary>
        /// Reads NodesByTitle only when a comparison runs, so its later initialization does not
        /// matter.
        /// </summary>
        public static IComparer<ICollection> CollectionsByTitle { get; } =
            Comparer<ICollection>.Create((c1, c2) => NodesByTitle.Compare(c1, c2));

        public static IComparer<INode> NodesByTitle { get; } =
            Comparer<INode>.Create((c1, c2) =>
                System.StringComparer.CurrentCulture.Compare(c1.Title, c2.Title));
    }
}
