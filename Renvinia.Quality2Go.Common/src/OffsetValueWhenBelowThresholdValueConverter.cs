/*
 * Shifts a bound double by Offset only when it is strictly below Threshold, and ConvertBack
 * subtracts Offset under the same test; values that are not doubles pass through unchanged. With
 * Threshold 10 and Offset 5, 4 becomes 9 and 10 stays 10.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common
{
    public class OffsetValueWhenBelowThresholdValueConverter : IValueConverter
    {
        public double Offset { get; set; }
        public double Threshold { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double dblValue && dblValue < Threshold)
                return dblValue + Offset;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double dblValue && dblValue < Threshold)
                return dblValue - Offset;

            return value;
        }
    }
}
