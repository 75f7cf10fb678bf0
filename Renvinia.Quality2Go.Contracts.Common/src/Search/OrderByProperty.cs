/*
 * Names one property and a sort direction; Sorting.Parse builds these alongside its comparer, so
 * "!title" yields Title descending.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public class OrderByProperty
    {
        #region Constructors and Destructors

        public OrderByProperty(string propertyName, bool ascending = true)
        {
            // A null name throws, but an empty string is accepted.
            PropertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
            Ascending = ascending;
        }

        #endregion

        #region Public Properties

        public bool Ascending { get; }

        public string PropertyName { get; }

        #endregion
    }

}
