using Android.App;
using Android.OS;
using Android.Views;
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.MobileApp.Droid.Renderers;
using Renvinia.Quality2Go.MobileApp.Droid.Services;
using Xamarin.CommunityToolkit.Initializer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(NoDecorationsEntry), typeof(NoDecorationsEntryRenderer))]
[assembly: ExportRenderer(typeof(NoDecorationsEditor), typeof(NoDecorationsEditorRenderer))]
[assembly: ExportRenderer(typeof(Button), typeof(NoCapsButtonRenderer))]
[assembly: ExportRenderer(typeof(WebView), typeof(CustomWebViewRenderer))]
[assembly: ExportRenderer(typeof(TabbedPage), typeof(Renvinia.Quality2Go.MobileApp.Droid.Renderers.TabbedPageRenderer))]
[assembly: Dependency(typeof(AndroidGlobalTouchService))]

namespace Renvinia.Quality2Go.MobileApp.Droid;

/// <summary>
/// The explicit Name fixes the Java class name, so the manifest entry keeps this name instead of a
/// generated one.
/// </summary>
[Activity(Name = "com.renvinia.q2s.MainActivity", Label = "Quality2Go", MainLauncher = true)]
public class MainActivity : FormsAppCompatActivity
{
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Forms and the toolkit are initialised before LoadApplication creates the App and its
        // pages.
        global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
        new XCTInitCaller().CallInit();
        LoadApplication(new App(new AndroidInitializer(ApplicationInfo)));

        // The periodic background sync resolves its runner from the App loaded above.
        AndroidBackgroundPeriodicSyncWorker.Register();
    }

    public override bool DispatchTouchEvent(MotionEvent ev)
    {
        // Runs before base dispatch, so the service sees every touch even when a view consumes it.
        AndroidGlobalTouchService.OnTouch(ev, this);
        return base.DispatchTouchEvent(ev);
    }
}
