/*
 * Shared binding converters built with ValueConverters.Create. Negate inverts in both directions,
 * and every other converter passes null for the back conversion. ToBoolean takes its rule from a
 * string converter parameter: an emptiness test for lists, a null-or-blank test, or by default a
 * truthiness test. The numeric converters turn input into double and differ in how they handle
 * text they cannot parse.
 */
using Xamarin.Forms;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.Common
{
    public static class Converters
    {
        public static readonly IValueConverter CallToString =
            ValueConverters.Create<object, string>(v => v.Value?.ToString(), null);

        /// <summary>
        /// LowerCase and UpperCase use current-culture casing, and a null input stays null.
        /// </summary>
        public static readonly IValueConverter LowerCase =
            ValueConverters.Create<string, string>(
                v => v.Value?.ToLower(),
                null);

        public static readonly IValueConverter Negate = ValueConverters.Create<bool, bool>(
            v => !v.Value,
            v => !v.Value);

        /// <summary>
        /// Divides the bound double by the parameter. For example, value 50 with parameter "200"
        /// gives 0.25; a parameter of 0 gives infinity or NaN rather than an exception.
        /// </summary>
        public static readonly IValueConverter Normalize = ValueConverters.Create<double, double, object>(
            v => v.Value / Convert.ToDouble(v.Parameter),
            null);

        public static readonly IValueConverter ToBoolean = ValueConverters.Create<object, bool, object>(
            v =>
            {
                // A parameter that is null or not a string falls through to the default rule.
                switch (v.Parameter as string)
                {
                    case "EmptyListToTrue":
                        switch (v.Value)
                        {
                            // ICollection is tested first so Count is read without enumerating.
                            // Other sequences, strings included, are enumerated only up to their
                            // first element, so an empty string counts as an empty list.
                            case ICollection coll:
                                return coll.Count == 0;
                            case IEnumerable enumerable:
                                return !enumerable.Cast<object>().Any();
                            // Non-collection values count as "empty" only when null, so this
                            // returns false for any non-null non-list value.
                            default:
                                return v.Value is null;
                        }

                    case "EmptyListToFalse":
                        switch (v.Value)
                        {
                            case ICollection coll:
                                return coll.Count > 0;
                            case IEnumerable enumerable:
                                return enumerable.Cast<object>().Any();
                            default:
                                return !(v.Value is null);
                        }

                    case "NullToTrue":
                        switch (v.Value)
                        {
                            case null:
                                return true;
                            // Whitespace-only strings such as "  " are treated as null here.
                            case string str when string.IsNullOrWhiteSpace(str):
                                return true;
                            default:
                                return false;
                        }

                    default:
                        // Default rule: null and blank strings give false, and anything else gives
                        // true, including 0 and a boxed false.
                        switch (v.Value)
                        {
                            case null:
                                return false;
                            case string str when string.IsNullOrWhiteSpace(str):
                                return false;
                            default:
                                return true;
                        }
                }
            },
            null);

        /// <summary>
        /// Doubles pass through unchanged. Other values are formatted with "{0}" and parsed with
        /// the current culture, so null (formatted as "") or "abc" becomes 0.
        /// </summary>
        public static readonly IValueConverter ToDouble = ValueConverters.Create<object, double>(
            v => v.Value is double d
                ? d
                : double.TryParse(string.Format("{0}", v.Value), out var result)
                    ? result
                    : 0,
            null);

        public static readonly IValueConverter ToThickness = ValueConverters.Create<object, Thickness, string>(
            v =>
            {
                var sizeValue = v.Value is string sizeString
                    ? double.Parse(sizeString)
                    : Convert.ToDouble(v.Value);

                // The side name is matched case-insensitively. For example, value 8 with "Top"
                // gives (0,8,0,0), while a null or unknown parameter puts 8 on all four sides.
                return v.Parameter?.ToLowerInvariant() switch
                {
                    "left"   => new Thickness(left: sizeValue, 0, 0, 0),
                    "top"    => new Thickness(0, top: sizeValue, 0, 0),
                    "right"  => new Thickness(0, 0, right: sizeValue, 0),
                    "bottom" => new Thickness(0, 0, 0, bottom: sizeValue),
                    _        => new Thickness(sizeValue, sizeValue, sizeValue, sizeValue)
                };
            },
            null);

        public static readonly IValueConverter UpperCase = ValueConverters.Create<string, string>(
            v => v.Value?.ToUpper(),
            null);
    }
}
