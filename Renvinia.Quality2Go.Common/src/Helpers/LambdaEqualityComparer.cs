using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// Equality comparer made of an equality function and a hash function.
    /// </summary>
    public class LambdaEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;
        private readonly Func<T, int> _getHashCode;

        public LambdaEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
        {
            _equals = equals ?? throw new ArgumentNullException(nameof(equals));
            _getHashCode = getHashCode ?? throw new ArgumentNullException(nameof(getHashCode));
        }

        public bool Equals(T x, T y) => ReferenceEquals(x, y) || (x != null && y != null && _equals(x, y));

        public int GetHashCode(T obj) => _getHashCode(obj);
    }
}
