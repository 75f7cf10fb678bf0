// Stand-in for the Xamarin.Forms platform layer a phone provides: platform services, device info and one UI thread.
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public static class FormsPlatformHost
    {
        private static readonly object Sync = new object();
        private static UiSynchronizationContext _context;

        /// <summary>Raised on the UI thread for exceptions that escape posted work; without handlers they are written to standard error.</summary>
        public static event Action<Exception> UnhandledException;

        /// <summary>Raised when the app asks the platform to open a URI (Device.OpenUri).</summary>
        public static event Action<Uri> UriOpened;

        /// <summary>Raised when the app asks to quit (Application.Quit).</summary>
        public static event Action QuitRequested;

        public static SynchronizationContext UiContext => _context;

        public static bool IsUiThread => _context != null && Thread.CurrentThread == _context.Thread;

        public static void Init()
        {
            lock (Sync)
            {
                if (_context != null)
                    return;

                _context = new UiSynchronizationContext();
                Device.PlatformServices = new PlatformServices(_context);
                Device.Info = new HostDeviceInfo();
                // The idiom here is always Phone. On a device, the platform layer sets it from the
                // hardware.
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
                RxApp.MainThreadScheduler = new SynchronizationContextScheduler(_context);
            }
        }

        public static void RunOnUiThread(Action action)
        {
            EnsureInit();
            if (IsUiThread)
                action();
            else
                _context.Send(_ => action(), null);
        }

        public static T RunOnUiThread<T>(Func<T> function)
        {
            var result = default(T);
            RunOnUiThread(() => { result = function(); });
            return result;
        }

        /// <summary>Starts the work on the UI thread; the task completes when the work (and its awaits there) has finished.</summary>
        public static Task RunOnUiThreadAsync(Func<Task> function)
        {
            EnsureInit();
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _context.Post(async _ =>
            {
                try
                {
                    await function();
                    completion.SetResult(null);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }, null);
            return completion.Task;
        }

        /// <summary>Waits until no work is queued or running on the UI thread.</summary>
        public static bool WaitIdle(TimeSpan? timeout = null)
        {
            EnsureInit();
            if (IsUiThread)
                throw new InvalidOperationException("WaitIdle cannot be called on the UI thread.");
            return _context.WaitIdle(timeout ?? Timeout.InfiniteTimeSpan);
        }

        internal static void ReportUnhandled(Exception exception)
        {
            var handler = UnhandledException;
            if (handler != null)
                handler(exception);
            else
                Console.Error.WriteLine($"Unhandled exception on the UI thread: {exception}");
        }

        internal static void OnUriOpened(Uri uri) => UriOpened?.Invoke(uri);

        internal static void OnQuitRequested() => QuitRequested?.Invoke();

        private static void EnsureInit()
        {
            if (_context == null)
                throw new InvalidOperationException("Call FormsPlatformHost.Init() first.");
        }

        /// <summary>
        /// This returns an empty dictionary, so the Device.Styles entries that a device platform
        /// supplies are missing here.
        /// </summary>
        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// The screen metrics are fixed: 1080 by 1920 pixels at scale 3, which is 360 by 640 units.
        /// A device's platform layer reports its real display instead.
        /// </summary>
        private sealed class HostDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }
    }

    /// <summary>Runs posted work one item at a time, in order, on its own thread.</summary>
    internal sealed class UiSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly object _idleLock = new object();
        private int _pending;

        public UiSynchronizationContext()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            Thread.Start();
        }

        public Thread Thread { get; }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public override SynchronizationContext CreateCopy() => this;

        public bool WaitIdle(TimeSpan timeout)
        {
            lock (_idleLock)
            {
                var deadline = DateTime.UtcNow + timeout;
                while (Volatile.Read(ref _pending) > 0)
                {
                    var left = timeout == Timeout.InfiniteTimeSpan ? Timeout.InfiniteTimeSpan : deadline - DateTime.UtcNow;
                    if (left != Timeout.InfiniteTimeSpan && left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(_idleLock, left == Timeout.InfiniteTimeSpan ? 100 : (int)Math.Min(100, left.TotalMilliseconds));
                }

                return true;
            }
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    FormsPlatformHost.ReportUnhandled(ex);
                }
                finally
                {
                    if (Interlocked.Decrement(ref _pending) == 0)
                    {
                        lock (_idleLock)
                            Monitor.PulseAll(_idleLock);
                    }
                }
            }
        }
    }
}
