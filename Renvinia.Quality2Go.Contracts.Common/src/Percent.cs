/*
 * Holds a percentage in two forms, a whole number from 0 to 100 and a fraction from 0.0 to 1.0,
 * built from either an int or a double. Both public constructors go through the private one, which
 * clamps each form on its own. Comparison, equality and hashing use only the whole-number form.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public readonly struct Percent : IEquatable<Percent>, IComparable<Percent>, IComparable
    {
        public double DoubleValue { get; }
        public int IntValue { get; }

        /// <summary>
        /// An int counts whole percent, so 150 gives IntValue 100 and DoubleValue 1.5 clamped to
        /// 1.0.
        /// </summary>
        public Percent(int value) : this(value, value / 100.0)
        {
        }

        /// <summary>
        /// A double is a fraction, and Math.Round rounds halves to even by default, so 0.125
        /// becomes 12.5 and then IntValue 12.
        /// </summary>
        public Percent(double value) : this((int)Math.Round(value * 100), value)
        {
        }

        private Percent(int intValue, double doubleValue)
        {
            IntValue = Clamp(intValue);
            DoubleValue = Clamp(doubleValue);
        }

        public int CompareTo(Percent other) => IntValue.CompareTo(other.IntValue);

        public int CompareTo(object obj)
        {
            // Null also fails the type test and throws.
            if (!(obj is Percent)) throw new ArgumentException("Object must be of type Percent");
            var percent = (Percent) obj;
            return CompareTo(percent);
        }

        /// <summary>
        /// Fractions that round to the same whole percent, such as 0.451 and 0.449, are equal.
        /// </summary>
        public bool Equals(Percent other) => IntValue == other.IntValue;

        public override bool Equals(object obj)
        {
            if (!(obj is Percent)) return false;
            var p = (Percent) obj;
            return Equals(p);
        }

        public override int GetHashCode() => IntValue;

        public override string ToString() => $"{IntValue}%";

        public static bool operator ==(Percent left, Percent right) => left.Equals(right);

        public static bool operator >(Percent left, Percent right) => left.CompareTo(right) > 0;

        public static bool operator >=(Percent left, Percent right) => left.CompareTo(right) >= 0;

        public static implicit operator double(Percent percent) => percent.DoubleValue;

        public static implicit operator int(Percent percent) => percent.IntValue;
        
        /// <summary>
        /// Because int and double convert differently, assigning 1 yields 1% while 1.0 yields 100%.
        /// </summary>
        public static implicit operator Percent(double value) => new Percent(value);

        public static implicit operator Percent(int value) => new Percent(value);

        public static bool operator !=(Percent left, Percent right) => !left.Equals(right);

        public static bool operator <(Percent left, Percent right) => left.CompareTo(right) < 0;

        public static bool operator <=(Percent left, Percent right) => left.CompareTo(right) <= 0;

        private static int Clamp(int value)
        {
            if (value < 0) return 0;
            if (value > 100) return 100;
            return value;
        }

        private static double Clamp(double value)
        {
            if (value < 0.0) return 0.0;
            if (value > 1.0) return 1.0;
            return value;
        }
    }
}
