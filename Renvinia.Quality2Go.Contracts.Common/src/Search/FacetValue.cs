using System;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    /// <summary>
    ///   A sub part of a facet.
    /// </summary>
    public class FacetValue
    {
        #region Constructors and Destructors

        /// <summary>Initializes a new instance of the <see cref="FacetValue"/> class.</summary>
        public FacetValue(string value, string displayValue = null, string sortingValue = null, object extraData = null)
        {
            // Whitespace-only values are rejected too, though the exception type reports them as
            // null.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentNullException(nameof(value));
            }

            Value = value;
            // A blank display value falls back to the identifier, so DisplayValue is never null or
            // blank.
            DisplayValue = !string.IsNullOrWhiteSpace(displayValue)
                ? displayValue
                : value;
            // SortingValue stays null when not given; it has no fallback to the display value.
            SortingValue = sortingValue;
            ExtraData = extraData;
        }

        #endregion

        #region Public Properties

        public string DisplayValue { get; }

        public object ExtraData { get; }

        /// <summary>Gets the sorting value.</summary>
        public string SortingValue { get; }

        /// <summary>Gets the identifier, e.g. 1.</summary>
        public string Value { get; }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            return $"Value({Value}), DisplayValue({DisplayValue})";
        }

        #endregion
    }
}
