// Stand-in for an Android phone running 006: launches MainActivity on the Android host stand-in, prints each screen as text and reads commands from standard input.
//
// Run: dotnet run --project stubs/Android.Runner < script.txt   (or type the commands)
// Each screen: "==== <page type> ====", the bottom tabs (*selected*), the navigation bar (title or title view) and
// toolbar items, then the page's visible elements in order (not those a translation moved off the page); the ones a
// command can use are numbered [n].
// After each command the runner waits until the UI thread is idle and no web page is loading, then prints the screen.
// Commands, one a line (empty lines and lines starting with # are skipped; end of input = quit):
//   tap <n|text>                 press element n, or the first whose text is (else contains) <text>; the touch (down, up)
//                                at its position goes through MainActivity.DispatchTouchEvent first
//   type <n|placeholder> <text>  focus an entry, editor or search bar, set its text, unfocus
//   toggle <n|text>              flip a switch or check box
//   tab <n|title>                choose a bottom tab (choosing the selected one again reselects it)
//   back                         hardware back (on an open dialog: dismiss it)
//   wait [ms]                    without ms: until no activity indicator runs (at most 60 s); with ms: sleep that long first
//   waitfor <text>               until the screen shows <text> (at most 60 s); after the screen, "(seen: <line>)" gives
//                                the line it showed it in, which may be gone by then
//   work                         run the enqueued background work (WorkManager) and print each result
//   culture <name>               change the device language (Java.Util.Locale.Default), e.g. culture de-CH
//   quit                         stop the activity and exit with code 0
// Dialogs (DisplayAlert, DisplayActionSheet) stay open until answered, as on a phone: while one is shown, "tap <n|button text>"
// presses its button (numbered on their own), "back" dismisses it (alert: false, action sheet: its cancel), and
// type/toggle/tab are refused. A picker shows as 'Picker "<title>": <chosen item>'; tapping it opens its items as such a
// dialog, and "tap <n|item>" chooses one. An exception that escapes to the UI thread ends the run with exit code 1, as the app would crash.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Host;
using Android.Views;
using AndroidX.Work;
using FormsPlatform;
using Renvinia.Quality2Go.MobileApp.Droid;
using Xamarin.Forms;
using Google.Android.Material.BottomNavigation;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using Locale = Java.Util.Locale;

namespace Android.Runner
{
    internal static class Program
    {
        private static Screen _screen = new Screen();
        private static string _seen;

        private static int Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            FormsPlatformHost.Init();
            FormsPlatformHost.UnhandledException += Crash;
            FormsPlatformHost.UriOpened += uri => Console.WriteLine("[open] " + uri);
            FormsPlatformHost.QuitRequested += () =>
            {
                Console.WriteLine("(the app quit)");
                Environment.Exit(0);
            };
            try
            {
                AndroidHost.Launch<MainActivity>();
                Show();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    Console.WriteLine("> " + line);
                    var parts = line.Split(' ', 2);
                    var verb = parts[0].ToLowerInvariant();
                    if (verb == "quit")
                        break;
                    var error = Execute(verb, parts.Length > 1 ? parts[1].Trim() : "");
                    if (error != null)
                        Console.WriteLine("! " + error);
                    if (AndroidHost.Activity.IsFinishing)
                    {
                        Console.WriteLine("(the activity finished)");
                        break;
                    }

                    Show();
                    if (_seen != null)
                        Console.WriteLine("(seen: " + _seen + ")");
                    _seen = null;
                }

                AndroidHost.Stop();
                FormsPlatformHost.WaitIdle(TimeSpan.FromSeconds(5));
                return 0;
            }
            catch (Exception ex)
            {
                Crash(ex);
                return 1;
            }
        }

        private static void Crash(Exception exception)
        {
            Console.Out.Flush();
            Console.Error.WriteLine("FATAL EXCEPTION: " + exception);
            Environment.Exit(1);
        }

        private static void Show()
        {
            Settle(false);
            _screen = FormsPlatformHost.RunOnUiThread(Screen.Build);
            Console.WriteLine(_screen);
        }

        /// <summary>Waits until the UI thread has been idle three checks in a row, with no page loading (and, if asked, no activity indicator running).</summary>
        private static void Settle(bool untilNotBusy)
        {
            var deadline = DateTime.UtcNow.AddSeconds(untilNotBusy ? 60 : 15);
            for (var quiet = 0; quiet < 3 && DateTime.UtcNow < deadline;)
            {
                FormsPlatformHost.WaitIdle(TimeSpan.FromSeconds(5));
                FormsPlatformHost.RunOnUiThread(AndroidHost.Update);
                Thread.Sleep(50);
                var busy = AndroidHost.IsBusy || untilNotBusy && FormsPlatformHost.RunOnUiThread(() => Screen.Build().IsBusy);
                quiet = !busy && FormsPlatformHost.WaitIdle(TimeSpan.Zero) ? quiet + 1 : 0;
            }
        }

        private static string Execute(string verb, string arg)
        {
            var dialog = AndroidHost.Dialog;
            if (dialog != null && verb is "type" or "toggle" or "tab")
                return "a dialog is open: tap one of its buttons or go back";
            switch (verb)
            {
                case "tap" when dialog != null:
                    var button = int.TryParse(arg, out var n) ? n - 1 : dialog.Buttons.ToList().FindIndex(b => b.Equals(arg, StringComparison.OrdinalIgnoreCase));
                    if (button < 0 || button >= dialog.Buttons.Count)
                        return "the dialog has no button " + arg;
                    FormsPlatformHost.RunOnUiThread(() => dialog.Answer(button));
                    return null;
                case "tap":
                case "toggle":
                    var target = _screen.Find(arg, verb == "toggle" ? TargetKind.Toggle : null);
                    if (target == null)
                        return $"nothing to {verb}: {arg}";
                    if (target.Element?.IsEnabled == false)
                        return "disabled: " + target.Text;
                    Touch(target.Element);
                    FormsPlatformHost.RunOnUiThread(target.Tap);
                    return null;
                case "type":
                    var input = _screen.FindInput(arg, out var text);
                    if (input == null)
                        return "no entry for: " + arg;
                    Touch(input.Element);
                    FormsPlatformHost.RunOnUiThread(() =>
                    {
                        AndroidHost.Focus(input.Element);
                        ((IElementController)input.Element).SetValueFromRenderer(input.Element is SearchBar ? SearchBar.TextProperty : InputView.TextProperty, text);
                        AndroidHost.Focus(null);
                    });
                    return null;
                case "tab":
                    return ChooseTab(arg);
                case "back":
                    FormsPlatformHost.RunOnUiThread(() =>
                    {
                        if (dialog != null)
                            dialog.Answer(-1);
                        else
                            AndroidHost.Activity.OnBackPressed();
                    });
                    return null;
                case "wait":
                    if (int.TryParse(arg, out var ms))
                        Thread.Sleep(ms);
                    else
                        Settle(true);
                    return null;
                case "waitfor":
                    for (var until = DateTime.UtcNow.AddSeconds(60);;)
                    {
                        _seen = FormsPlatformHost.RunOnUiThread(Screen.Build).ToString().Split('\n').FirstOrDefault(l => l.Contains(arg, StringComparison.OrdinalIgnoreCase))?.Trim();
                        if (_seen != null)
                            return null;
                        if (DateTime.UtcNow > until)
                            return "not shown within 60 s: " + arg;
                        Thread.Sleep(200);
                    }
                case "work":
                    var results = WorkManager.GetInstance(AndroidHost.Activity).RunEnqueuedWork();
                    foreach (var result in results)
                        Console.WriteLine("work " + result);
                    return results.Count == 0 ? "no work is enqueued" : null;
                case "culture":
                    Locale.Default = Locale.ForLanguageTag(arg);
                    Console.WriteLine("locale " + Locale.Default);
                    return null;
                default:
                    return "unknown command: " + verb;
            }
        }

        private static string ChooseTab(string arg)
        {
            return FormsPlatformHost.RunOnUiThread(() =>
            {
                var tabbedPage = AndroidHost.ShownPages().OfType<TabbedPage>().LastOrDefault();
                if (tabbedPage == null)
                    return "there are no tabs";
                var tabs = tabbedPage.Children.ToList();
                var index = int.TryParse(arg, out var n) ? n - 1 : tabs.FindIndex(p => string.Equals(p.Title, arg, StringComparison.OrdinalIgnoreCase));
                if (index < 0 || index >= tabs.Count)
                    return "no tab " + arg;
                var bounds = AndroidHost.ContentBounds;
                DispatchTouch((index + 0.5) * bounds.Width / tabs.Count, bounds.Height - 28);
                if (Find<BottomNavigationView>(Platform.GetRenderer(tabbedPage)?.View) is { } bar)
                    bar.SelectedItemId = bar.Menu.GetItem(index).ItemId;
                else
                    tabbedPage.CurrentPage = tabs[index];
                return null;
            });
        }

        private static T Find<T>(AView view) where T : AView
        {
            if (view is T found)
                return found;
            for (var i = 0; view is ViewGroup group && i < group.ChildCount; i++)
            {
                if (Find<T>(group.GetChildAt(i)) is { } child)
                    return child;
            }

            return null;
        }

        /// <summary>Touches the middle of the element's screen bounds (as ViewExtensions.GetScreenBounds computes them).</summary>
        private static void Touch(VisualElement element)
        {
            if (element == null)
                return;
            FormsPlatformHost.RunOnUiThread(() =>
            {
                double x = element.X, y = element.Y;
                for (var parent = element.Parent as VisualElement; parent != null; parent = parent.Parent as VisualElement)
                {
                    x += parent.X - ((parent as ScrollView)?.ScrollX ?? 0);
                    y += parent.Y - ((parent as ScrollView)?.ScrollY ?? 0);
                }

                DispatchTouch(x + Math.Max(0, element.Width) / 2, y + Math.Max(0, element.Height) / 2);
            });
        }

        /// <summary>A finger down and up at a point in Forms units of the app's area, in device pixels as Android reports them (UI thread).</summary>
        private static void DispatchTouch(double x, double y)
        {
            var insets = AndroidHost.Activity.Window.DecorView.RootWindowInsets.GetInsets(WindowInsets.Type.SystemBars());
            var rawX = (float)(x * Device.Info.ScalingFactor + insets.Left);
            var rawY = (float)(y * Device.Info.ScalingFactor + insets.Top);
            var time = Environment.TickCount64;
            AndroidHost.Activity.DispatchTouchEvent(MotionEvent.Obtain(time, time, MotionEventActions.Down, rawX, rawY, 0));
            AndroidHost.Activity.DispatchTouchEvent(MotionEvent.Obtain(time, time + 80, MotionEventActions.Up, rawX, rawY, 0));
        }
    }
}
