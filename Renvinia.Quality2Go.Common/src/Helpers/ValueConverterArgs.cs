/*
 * Pairs a value with a culture in a read-only struct whose equality members all rest on operator
 * ==.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renvinia.Quality2Go.Common.Helpers
{
	public struct ValueConverterArgs<T> : IEquatable<ValueConverterArgs<T>>
	{
		/// <summary>
		/// Internal, so outside this assembly only default instances, with a null Culture, can be
		/// made.
		/// </summary>
		internal ValueConverterArgs(T value, CultureInfo culture)
		{
			Value = value;
			Culture = culture;
		}

		public T Value { get; }
		public CultureInfo Culture { get; }

		public static bool operator ==(ValueConverterArgs<T> x, ValueConverterArgs<T> y)
		{
			// Static object.Equals tolerates null on either side; two nulls match.
			return Equals(x.Value, y.Value) && Equals(x.Culture, y.Culture);
		}

		public static bool operator !=(ValueConverterArgs<T> x, ValueConverterArgs<T> y)
		{
			return !(Equals(x.Value, y.Value) && Equals(x.Culture, y.Culture));
		}

		public override int GetHashCode()
		{
			// A null Culture adds 0 to the XOR.
			return EqualityComparer<T>.Default.GetHashCode(Value) ^ (Culture?.GetHashCode() ?? 0);
		}

		public override bool Equals(object obj)
		{
			return obj is ValueConverterArgs<T> && Equals((ValueConverterArgs<T>)obj);
		}

		public bool Equals(ValueConverterArgs<T> other)
		{
			return this == other;
		}
	}
}
