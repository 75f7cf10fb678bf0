// Stand-in for the Xamarin.Forms platform layer a phone provides: the IPlatformServices that Device calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    internal sealed class PlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly UiSynchronizationContext _context;
        private readonly HashSet<Timer> _timers = new HashSet<Timer>();

        public PlatformServices(UiSynchronizationContext context) => _context = context;

        public bool IsInvokeRequired => Thread.CurrentThread != _context.Thread;

        /// <summary>
        /// Always Light here, whatever the device is set to; Xamarin.Forms on Android reports dark
        /// or light from the system's UI mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _context.Post(_ => action(), null);

        public Ticker CreateTicker() => new HostTicker(_context);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input ?? "")).Select(b => b.ToString("x2")));

        /// <summary>Android's sizes in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Subtitle => 16,
            NamedSize.Title => 24,
            _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            new IsolatedStorageFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FormsPlatform"));

        /// <summary>
        /// Xamarin.Forms on Android starts a view intent for the URI, but this stub only passes the
        /// URI to FormsPlatformHost, so nothing is opened here.
        /// </summary>
        public void OpenUriAction(Uri uri) => FormsPlatformHost.OnUriOpened(uri);

        public void QuitApplication() => FormsPlatformHost.OnQuitRequested();

        /// <summary>Calls back on the UI thread after each interval until the callback returns false.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _context.Post(__ =>
            {
                bool again;
                try
                {
                    again = callback();
                }
                catch
                {
                    again = false;
                    Stop(timer);
                    throw;
                }

                if (again)
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    Stop(timer);
            }, null));
            lock (_timers)
                _timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>A rough text measure: about 0.55 em per character, wrapped to the width constraint.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = view switch
            {
                Label l => l.Text ?? l.FormattedText?.ToString(),
                Button b => b.Text,
                Entry e => string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text,
                Editor e => string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text,
                SearchBar s => string.IsNullOrEmpty(s.Text) ? s.Placeholder : s.Text,
                _ => null
            };
            // Xamarin.Forms on Android measures the native view, but this stub estimates from the
            // text alone. A view that is not a Label and has no text gets a fixed 40 by 40 size,
            // clamped to the constraints.
            if (text == null && !(view is Label))
                return new SizeRequest(new Size(Math.Min(40, widthConstraint), Math.Min(40, heightConstraint)));

            var fontSize = view switch
            {
                Label l => l.FontSize,
                Button b => b.FontSize,
                Entry e => e.FontSize,
                Editor e => e.FontSize,
                _ => 14
            };
            var width = (text ?? "").Length * fontSize * 0.55 + (view is Label ? 0 : 24);
            var lines = double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? 1 : Math.Max(1, Math.Ceiling(width / widthConstraint));
            var size = new Size(Math.Min(width, double.IsInfinity(widthConstraint) ? width : widthConstraint),
                lines * fontSize * 1.3 + (view is Label ? 0 : 16));
            return new SizeRequest(size);
        }

        private void Stop(Timer timer)
        {
            lock (_timers)
                _timers.Remove(timer);
            timer.Dispose();
        }

        /// <summary>Drives Xamarin.Forms animations at about 60 frames a second on the UI thread.</summary>
        private sealed class HostTicker : Ticker
        {
            private readonly UiSynchronizationContext _context;
            private Timer _timer;

            public HostTicker(UiSynchronizationContext context) => _context = context;

            protected override void EnableTimer() =>
                _timer ??= new Timer(_ => _context.Post(__ => SendSignals(-1), null), null, 16, 16);

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private sealed class IsolatedStorageFile : IIsolatedStorageFile
        {
            private readonly string _root;

            public IsolatedStorageFile(string root) => _root = root;

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }

            private string Full(string path) => Path.Combine(_root, path.TrimStart('/', '\\'));
        }
    }
}
