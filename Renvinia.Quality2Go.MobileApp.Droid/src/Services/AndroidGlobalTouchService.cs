/*
 * Converts Android touch events into device-independent coordinates and publishes them to
 * subscribers. An activity passes each MotionEvent to OnTouch. OnTouch subtracts the system bar
 * insets from the raw screen position, divides by the display scaling factor, and pushes the
 * result into a static subject. Connect returns that shared subject.
 */
using System;
using System.Reactive.Subjects;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Renvinia.Quality2Go.Common.Helpers;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Droid.Services
{
  internal class AndroidGlobalTouchService : IGlobalTouchService
  {
    public IObservable<ITouchInfo> Connect()
    {
      return _touches;
    }

    private class TouchInfo : ITouchInfo
    {
      public TouchInfo(double x, double y)
      {
        X = x;
        Y = y;
      }

      public double X { get; }
      public double Y { get; }
    }

    /// <summary>
    /// Static so that the static OnTouch and every service instance share one stream.
    /// </summary>
    private static readonly Subject<ITouchInfo> _touches = new();

    public static void OnTouch(MotionEvent ev, Android.App.Activity activity)
    {
      double x = ev.RawX;
      double y = ev.RawY;

      // Example: a raw y of 1200, a top inset of 96 px and a scaling factor of 3 give (1200 - 96)
      // / 3 = 368.
      var (leftPadding, topPadding) = GetDecorViewRootWindowInsets(activity);

      x -= leftPadding;
      y -= topPadding;

      x /= Device.Info.ScalingFactor;
      y /= Device.Info.ScalingFactor;

      _touches.OnNext(new TouchInfo(x, y));
    }

    static (int x, int y) GetDecorViewRootWindowInsets(Android.App.Activity activity)
    {
      // API 30 and later read the system bar insets, and API 23 to 29 read the older system window
      // insets; below that only the status bar height is used and the left inset stays 0.
      if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
      {
        var inset = activity.Window.DecorView.RootWindowInsets;

        return (inset.GetInsets(WindowInsets.Type.SystemBars()).Left, inset.GetInsets(WindowInsets.Type.SystemBars()).Top);
      }

      if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
      {
        var inset = activity.Window.DecorView.RootWindowInsets;

        return (inset.SystemWindowInsetLeft, inset.SystemWindowInsetTop);
      }

      int paddingLeft = 0;
      int paddingTop = 0;

      int resourceId = activity.Resources.GetIdentifier("status_bar_height", "dimen", "android");

      // An identifier of 0 means the resource was not found, so the top inset stays 0.
      if (resourceId > 0)
      {
        paddingTop = activity.Resources.GetDimensionPixelSize(resourceId);
      }

      return (paddingLeft, paddingTop);
    }
  }
}
