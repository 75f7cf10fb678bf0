/*
 * Maps a double so values between Start and End are held at Start and values beyond End are
 * shifted back by the width of that band, for either order of Start and End; other inputs pass
 * through unchanged, and only one-way conversion is supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common
{
  public class PauseValueConverter : IValueConverter
  {
    public double Start { get; set; }

    public double End { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is double v)
      {
        // start--end--hysteresis--v
        if (Start <= v && v <= End)
        {
          return Start;
        }

        // start--end------v-on
        if (Start <= End && End <= v)
        {
          // For example, Start 10, End 30 and v 50 give 50 - 20 = 30, continuing smoothly from the
          // held value at End.
          return v - (End - Start);
        }

        // v--end--hysteresis--start
        if (End <= v && v <= Start)
        {
          return Start;
        }

        // v-on--end-------start
        if (v <= End && End <= Start)
        {
          return v + (Start - End);
        }
      }

      return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
