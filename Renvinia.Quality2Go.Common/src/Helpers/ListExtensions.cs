using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class ListExtensions
    {
        /// <summary>Removes every item that matches, one by one (so observable lists report each), and returns how many.</summary>
        public static int RemoveWhere<T>(this IList<T> list, Func<T, bool> predicate)
        {
            var removed = 0;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (predicate(list[i]))
                {
                    list.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }
    }
}
