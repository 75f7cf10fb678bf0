using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Modules.Common;
using Serilog.Core;
using Xunit;

namespace Renvinia.Quality2Go.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task PeriodicSyncerRequestsOnItsIntervalNotFasterThanTheMinimumAndStopsWhenTheIntervalIsUnset()
        {
            var reasons = new ConcurrentQueue<SyncReason>();
            var changes = new Subject<KeyValuePair<string, object>>();
            var coordinator = Fake.Of<ISyncCoordinator>((m, a) =>
            {
                // Every coordinator call counts as a sync request with its reason first.
                reasons.Enqueue((SyncReason)a[0]);
                return Task.CompletedTask;
            });
            // Any member other than the SyncInterval getter returns the change stream.
            var setup = Fake.Of<IAppSetupAccessor>((m, a) => m.Name == "get_SyncInterval" ? Task.FromResult(TimeSpan.FromMilliseconds(10)) : changes);
            // PeriodicSyncer is reached by its full name; renaming it breaks this test.
            var type = typeof(DefaultBackgroundSyncRunner).Assembly.GetType("Renvinia.Quality2Go.Modules.Common.PeriodicSyncer");
            using var syncer = (IDisposable)Activator.CreateInstance(type, Logger.None, coordinator, setup);

            type.GetMethod("Start").Invoke(syncer, null);
            await Task.Delay(550);
            // TimeSpan.MaxValue as the new interval counts as unset.
            changes.OnNext(new KeyValuePair<string, object>(nameof(IAppSetupAccessor.SyncInterval), TimeSpan.MaxValue));
            await Task.Delay(150);
            var count = reasons.Count;
            await Task.Delay(400);

            // At 10 ms, 550 ms would allow about 55 requests; at most 8 shows the minimum interval
            // applies.
            Assert.InRange(count, 2, 8);
            // No request after the interval is unset; the 150 ms wait lets one in flight land
            // first.
            Assert.Equal(count, reasons.Count);
            Assert.All(reasons, r => Assert.Equal(SyncReason.Periodic, r));
        }

        [Fact]
        public async Task BackgroundRunnerSyncsOnlyEightHoursAfterTheLastSyncAndSwallowsSyncFailures()
        {
            var requests = new List<SyncReason>();
            // Seven hours is under the eight-hour threshold; nine is over.
            var lastSync = DateTime.Now.AddHours(-7);
            var fail = false;
            var runner = new DefaultBackgroundSyncRunner(Logger.None, Fake.Of<ISyncCoordinator>((m, a) =>
            {
                if (m.Name == "get_LastSyncTime")
                    return lastSync;
                requests.Add((SyncReason)a[0]);
                return fail ? Task.FromException(new InvalidOperationException()) : Task.CompletedTask;
            }));

            await runner.ExecuteAsync();
            Assert.Empty(requests);

            lastSync = DateTime.Now.AddHours(-9);
            await runner.ExecuteAsync();
            Assert.Equal(new[] { SyncReason.Background }, requests);

            fail = true;
            await runner.ExecuteAsync();
            // The failing sync was requested, yet ExecuteAsync did not throw.
            Assert.Equal(2, requests.Count);
        }

        /// <summary>
        /// An interface whose members all answer through one handler.
        /// </summary>
        public class Fake : DispatchProxy
        {
            private Func<MethodInfo, object[], object> _handler;

            public static T Of<T>(Func<MethodInfo, object[], object> handler)
            {
                var fake = DispatchProxy.Create<T, Fake>();
                ((Fake)(object)fake)._handler = handler;
                return fake;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args) => _handler(targetMethod, args);
        }
    }
}
