using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class Comparing<T>
    {
        /// <summary>
        /// Orders and equates items by one property, with that property type's default comparers.
        /// </summary>
        public static PropertyComparer<TProperty> ByProperty<TProperty>(Func<T, TProperty> property) => new PropertyComparer<TProperty>(property);

        public class PropertyComparer<TProperty> : IComparer<T>, IEqualityComparer<T>
        {
            private readonly Func<T, TProperty> _property;

            public PropertyComparer(Func<T, TProperty> property) => _property = property ?? throw new ArgumentNullException(nameof(property));

            public int Compare(T x, T y) => Comparer<TProperty>.Default.Compare(_property(x), _property(y));

            public bool Equals(T x, T y) => EqualityComparer<TProperty>.Default.Equals(_property(x), _property(y));

            public int GetHashCode(T obj) => _property(obj)?.GetHashCode() ?? 0;
        }
    }
}
