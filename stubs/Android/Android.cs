// Stand-in for Mono.Android's app model (Activity, Context, Bundle, Build, Resources, Locale, Color): the members 006 calls, read from the app's AndroidManifest.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    public class Application : ContextWrapper
    {
        /// <summary>The process's application context, set when the first activity starts.</summary>
        public static Context Context { get; internal set; }
    }

    public class Activity : ContextWrapper
    {
        public Window Window { get; } = new Window();

        public bool IsFinishing { get; private set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        /// <summary>Touches go to the window's views; none of them here consumes one.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent ev) => false;

        public virtual void OnBackPressed() => Finish();

        /// <summary>
        /// Finish only sets IsFinishing in this stub; on Android, finishing also takes the activity
        /// through OnPause, OnStop and OnDestroy.
        /// </summary>
        public void Finish() => IsFinishing = true;
    }
}

namespace Android.Content
{
    public class Context
    {
        public virtual ApplicationInfo ApplicationInfo => Manifest.ApplicationInfo;

        public virtual Resources Resources { get; } = new Resources();

        public virtual string PackageName => Manifest.ApplicationInfo.PackageName;
    }

    public class ContextWrapper : Context
    {
    }

    /// <summary>AndroidManifest.xml next to the app: package, label and the application's meta-data.</summary>
    internal static class Manifest
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static ApplicationInfo _info;

        public static ApplicationInfo ApplicationInfo => _info ??= Load();

        private static ApplicationInfo Load()
        {
            var info = new ApplicationInfo();
            var path = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            // With no manifest file, PackageName stays null in this stub, while on Android a
            // context's package name is always set.
            if (!File.Exists(path))
                return info;
            var root = XDocument.Load(path).Root;
            info.PackageName = (string)root.Attribute("package");
            var application = root.Element("application");
            var metaData = application?.Elements("meta-data").ToList() ?? new List<XElement>();
            if (metaData.Count > 0)
            {
                info.MetaData = new Bundle();
                foreach (var entry in metaData)
                    info.MetaData.PutString((string)entry.Attribute(AndroidNs + "name"), (string)entry.Attribute(AndroidNs + "value"));
            }

            return info;
        }
    }
}

namespace Android.Content.PM
{
    public class ApplicationInfo
    {
        public string PackageName { get; set; }

        /// <summary>The manifest's application meta-data, or null when it has none.</summary>
        public Bundle MetaData { get; set; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        private const int StatusBarHeightId = 0x01050000;

        /// <summary>
        /// Only the framework's status_bar_height dimension resolves in this stub; any other name
        /// gives 0, where Android finds every resource that exists.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) =>
            name == "status_bar_height" && defType == "dimen" && defPackage == "android" ? StatusBarHeightId : 0;

        public int GetDimensionPixelSize(int id) =>
            id == StatusBarHeightId ? WindowInsets.StatusBarHeight : throw new NotFoundException($"Resource ID #0x{id:x}");

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    public class ColorStateList
    {
        public ColorStateList(int[][] states, int[] colors)
        {
            States = states;
            Colors = colors;
        }

        public int[][] States { get; }

        public int[] Colors { get; }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        R = 30
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>This device runs Android 11.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public class Bundle
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void PutString(string key, string value) => _values[key] = value;

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids are final when 006 is built (no library resources to renumber), so there is nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android
{
    /// <summary>Android framework resources (android.R).</summary>
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateChecked = 0x010100a0;
        }
    }
}

namespace Android.Text
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte A { get; }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        public static implicit operator int(Color color) => color.ToArgb();
    }

    public sealed class Insets
    {
        public Insets(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }
}

namespace Java.Util
{
    public sealed class Locale
    {
        private static Locale _default;

        public Locale(string language, string country = "")
        {
            // Android keeps the old ISO codes for Indonesian, Hebrew and Yiddish.
            Language = language.ToLowerInvariant() switch { "id" => "in", "he" => "iw", "yi" => "ji", var l => l };
            Country = (country ?? "").ToUpperInvariant();
        }

        public string Language { get; }

        public string Country { get; }

        /// <summary>The device language: $Q2G_CULTURE (e.g. de-CH) or the process culture, else en_US; the runner's culture command changes it.</summary>
        public static Locale Default
        {
            get => _default ??= ForLanguageTag(Environment.GetEnvironmentVariable("Q2G_CULTURE") is { Length: > 0 } tag ? tag : CultureInfo.CurrentUICulture.Name);
            set => _default = value ?? throw new ArgumentNullException(nameof(value));
        }

        public static Locale ForLanguageTag(string tag)
        {
            var parts = (tag ?? "").Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
            // An empty tag gives en_US here, where Java's forLanguageTag returns the root locale;
            // script subtags are not recognised and the last subtag simply becomes the country, so
            // de-CH gives de_CH but sr-Latn gives sr_LATN.
            return parts.Length == 0 ? new Locale("en", "US") : new Locale(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
        }

        public override string ToString() => Country.Length == 0 ? Language : Language + "_" + Country;
    }
}
