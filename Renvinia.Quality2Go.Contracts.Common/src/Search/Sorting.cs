/*
 * Defines a sort order as a node comparer paired with the property list that names it, so one
 * object can both order items in memory and describe that order. Parse turns a comma-separated
 * spec such as "title,!modified" into both halves at once, chaining each recognised key onto the
 * comparer through ByThenPropertyComparer. Build and Use take a comparer the caller has already
 * built. Specs that are null, empty or wholly unrecognised fall back to ByTitle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public abstract class Sorting
    {
        #region Static Fields

        /// <summary>
        /// Compares case-insensitively under the Danish.Instance culture; it is used for the text
        /// keys Title and Publisher.
        /// </summary>
        private static readonly IComparer<string> _danishStringComparer = Comparer<string>.Create((s1, s2) => string.Compare(s1, s2, Danish.Instance, CompareOptions.IgnoreCase));

        /// <summary>
        /// Must stay below _danishStringComparer: static field initializers run in textual order,
        /// and Parse reads that comparer while building this field.
        /// </summary>
        public static readonly Sorting ByTitle = Parse("title");

        #endregion

        protected Sorting(IComparer<INode> comparer, IEnumerable<OrderByProperty> orderByProperties)
        {
            Comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
            // The properties are copied into an immutable list, so later changes to the caller's
            // sequence have no effect; an empty list is rejected just below.
            OrderByProperties = (orderByProperties ?? throw new ArgumentNullException(nameof(orderByProperties))).ToImmutableList();
            if (!OrderByProperties.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(orderByProperties));
            }
        }

        public IComparer<INode> Comparer { get; }

        public IEnumerable<OrderByProperty> OrderByProperties { get; }

        public static Sorting Build(Func<IComparerBuilder<INode>, IComparer<INode>> builder, IEnumerable<OrderByProperty> orderByProperties)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // The builder receives an empty ordered comparer for INode to chain onto; its result
            // and the properties go to Use.
            return Use(builder(OrderedComparer.For<INode>()), orderByProperties);
        }

        public static Sorting Parse(string sorting)
        {
            if (sorting == null)
            {
                return ByTitle;
            }

            // Empty segments are dropped, so ",,," yields no parts and returns ByTitle; a blank
            // segment such as " " trims to an empty string and is then ignored as unknown.
            var parts = sorting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (!parts.Any())
            {
                return ByTitle;
            }

            // Stays null until a key is recognised; ByThenPropertyComparer takes null to mean
            // starting a new comparer, and each later key becomes a tiebreaker.
            IComparer<INode> nodeComparer = null;
            var orderByProperties = new List<OrderByProperty>();

            foreach (var part in parts.Select(p => p.Trim()))
            {
                var ascending = true;
                var value = part;
                // A leading "!" means descending. It is checked before lowercasing, so "!Title" is
                // also descending.
                if (part.StartsWith("!"))
                {
                    ascending = false;
                    value = part.Substring(1);
                }

                // Matching ignores case, and unknown keys are skipped without error. For example,
                // "!Modified, foo, name" yields LastModified descending, then Title ascending.
                switch (value.ToLowerInvariant())
                {
                    case "name":
                    case "title":
                        nodeComparer = ByThenPropertyComparer(nodeComparer, ascending, n => n.Title, _danishStringComparer);
                        orderByProperties.Add(new OrderByProperty("Title", ascending));
                        break;
                    case "modified":
                    case "lastmodified":
                        // Passing null selects the default comparer for the date value.
                        nodeComparer = ByThenPropertyComparer(nodeComparer, ascending, n => n.LastModified, null);
                        orderByProperties.Add(new OrderByProperty("LastModified", ascending));
                        break;
                    case "publisher":
                        nodeComparer = ByThenPropertyComparer(nodeComparer, ascending, n => n.Publisher, _danishStringComparer);
                        orderByProperties.Add(new OrderByProperty("Publisher", ascending));
                        break;
                }
            }

            // If no key was recognised, the property list is empty as well, and ByTitle is
            // returned instead of failing the constructor's non-empty check.
            return nodeComparer == null
                ? ByTitle
                : Use(nodeComparer, orderByProperties);
        }

        /// <summary>
        /// Accepts a spec string, a tuple of comparer and properties, an existing Sorting (returned
        /// as it is) or null (ByTitle); any other type throws ArgumentOutOfRangeException.
        /// </summary>
        public static Sorting Parse(object input)
        {
            switch (input)
            {
                case string sorting:
                    return Parse(sorting);
                case Tuple<IComparer<INode>, IEnumerable<OrderByProperty>> tuple:
                    return Use(tuple.Item1, tuple.Item2);
                case Sorting sorting:
                    return sorting;
                case null:
                    return ByTitle;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), $"Unable to convert '{input}' of type '{input.GetType().FullName}' to {nameof(Sorting)} instance.");
            }
        }

        public static Sorting Use(IComparer<INode> comparer, IEnumerable<OrderByProperty> orderByProperties)
        {
            return new ComparerSorting(comparer, orderByProperties);
        }

        /// <summary>
        /// Chains one more key onto to, or starts a fresh comparer when to is null; a null
        /// valueComparer becomes Comparer&lt;TValue&gt;.Default. The direction selects the
        /// ascending or descending form of OrderBy or ThenBy.
        /// </summary>
        internal static IComparer<INode> ByThenPropertyComparer<TValue>(IComparer<INode> to, bool ascending, Func<INode, TValue> selector, IComparer<TValue> valueComparer)
        {
            if (valueComparer == null)
            {
                valueComparer = Comparer<TValue>.Default;
            }

            IComparer<INode> nodeComparer;
            if (ascending)
            {
                nodeComparer = to == null
                    ? OrderedComparer.For<INode>().OrderBy(selector, valueComparer)
                    : to.ThenBy(selector, valueComparer);
            }
            else
            {
                nodeComparer = to == null
                    ? OrderedComparer.For<INode>().OrderByDescending(selector, valueComparer)
                    : to.ThenByDescending(selector, valueComparer);
            }

            return nodeComparer;
        }
    }

}
