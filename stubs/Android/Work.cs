// Stand-in for Xamarin.AndroidX.Work (WorkManager): unique periodic work is recorded, and the device's job scheduler (the runner's work command) runs each worker once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Essentials;

namespace AndroidX.Work
{
    public enum NetworkType
    {
        NotRequired,
        Connected,
        Unmetered
    }

    public enum ExistingPeriodicWorkPolicy
    {
        Keep,
        Replace
    }

    public sealed class Constraints
    {
        public NetworkType RequiredNetworkType { get; private set; }

        public bool RequiresBatteryNotLow { get; private set; }

        public sealed class Builder
        {
            private readonly Constraints _constraints = new Constraints();

            public Builder SetRequiredNetworkType(NetworkType networkType)
            {
                _constraints.RequiredNetworkType = networkType;
                return this;
            }

            public Builder SetRequiresBatteryNotLow(bool requiresBatteryNotLow)
            {
                _constraints.RequiresBatteryNotLow = requiresBatteryNotLow;
                return this;
            }

            public Constraints Build() => _constraints;
        }
    }

    public sealed class PeriodicWorkRequest
    {
        private PeriodicWorkRequest(Type workerType, TimeSpan repeatInterval, Constraints constraints)
        {
            WorkerType = workerType;
            RepeatInterval = repeatInterval;
            Constraints = constraints;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public Type WorkerType { get; }

        public TimeSpan RepeatInterval { get; }

        public Constraints Constraints { get; }

        public sealed class Builder
        {
            private readonly Type _workerType;
            private readonly TimeSpan _repeatInterval;
            private Constraints _constraints = new Constraints();

            private Builder(Type workerType, TimeSpan repeatInterval)
            {
                _workerType = workerType;
                _repeatInterval = repeatInterval;
            }

            public static Builder From<TWorker>(TimeSpan repeatInterval) where TWorker : ListenableWorker =>
                new Builder(typeof(TWorker), repeatInterval < TimeSpan.FromMinutes(15) ? TimeSpan.FromMinutes(15) : repeatInterval);

            public Builder SetConstraints(Constraints constraints)
            {
                _constraints = constraints;
                return this;
            }

            public PeriodicWorkRequest Build() => new PeriodicWorkRequest(_workerType, _repeatInterval, _constraints);
        }
    }

    public sealed class WorkerParameters
    {
        internal WorkerParameters(Guid id) => Id = id;

        public Guid Id { get; }
    }

    public abstract class ListenableWorker
    {
        protected ListenableWorker(Context context, WorkerParameters workerParams)
        {
            ApplicationContext = context;
            Id = workerParams.Id;
        }

        public Context ApplicationContext { get; }

        public Guid Id { get; }

        public sealed class Result
        {
            private readonly string _name;

            private Result(string name) => _name = name;

            public static Result InvokeSuccess() => new Result("Success");

            public static Result InvokeFailure() => new Result("Failure");

            public static Result InvokeRetry() => new Result("Retry");

            public override string ToString() => _name;
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams)
        {
        }

        public abstract Result DoWork();
    }

    public sealed class WorkManager
    {
        private static readonly WorkManager Instance = new WorkManager();
        private readonly Dictionary<string, PeriodicWorkRequest> _uniqueWork = new Dictionary<string, PeriodicWorkRequest>();
        private Context _context;

        public static WorkManager GetInstance(Context context)
        {
            Instance._context ??= context;
            return Instance;
        }

        public void EnqueueUniquePeriodicWork(string uniqueWorkName, ExistingPeriodicWorkPolicy existingPeriodicWorkPolicy, PeriodicWorkRequest periodicWork)
        {
            lock (_uniqueWork)
            {
                if (existingPeriodicWorkPolicy == ExistingPeriodicWorkPolicy.Replace || !_uniqueWork.ContainsKey(uniqueWorkName))
                    _uniqueWork[uniqueWorkName] = periodicWork;
            }
        }

        /// <summary>What the job scheduler does when a period is due: runs each enqueued worker on a background thread whose constraints are met. Returns "name: result" lines.</summary>
        public IReadOnlyList<string> RunEnqueuedWork()
        {
            List<KeyValuePair<string, PeriodicWorkRequest>> work;
            lock (_uniqueWork)
                work = _uniqueWork.ToList();
            return work.Select(w => w.Key + ": " + Run(w.Value)).ToList();
        }

        private string Run(PeriodicWorkRequest request)
        {
            // Of the constraints, only the network type is checked here, and any internet access
            // meets it, even for Unmetered. RequiresBatteryNotLow is never read, while WorkManager
            // holds such work until the battery is no longer low and holds Unmetered work until an
            // unmetered network is available.
            if (request.Constraints.RequiredNetworkType != NetworkType.NotRequired && Connectivity.NetworkAccess != NetworkAccess.Internet)
                return "waiting for network";
            try
            {
                // Only Worker subclasses can run, because the worker is cast to Worker and DoWork
                // is called directly. WorkManager also runs other ListenableWorker types through
                // StartWork.
                var worker = (Worker)Activator.CreateInstance(request.WorkerType, _context, new WorkerParameters(request.Id));
                // Retry is only reported as text here. WorkManager reschedules the work with
                // backoff instead.
                return Task.Run(worker.DoWork).GetAwaiter().GetResult().ToString();
            }
            catch (Exception ex)
            {
                return "Failure (" + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message + ")";
            }
        }
    }
}
