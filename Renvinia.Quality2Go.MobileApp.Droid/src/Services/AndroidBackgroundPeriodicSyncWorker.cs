/*
 * WorkManager job that runs the app's background sync about once an hour while the device is
 * online and the battery is not low. Register schedules the job under a unique name, replacing any
 * earlier schedule. DoWork resolves the sync runner from the running Forms app's container.
 */
using Android.App;
using Android.Content;
using AndroidX.Work;
using Renvinia.Quality2Go.Contracts.Common;
using Prism.Ioc;
using System;

namespace Renvinia.Quality2Go.MobileApp.Droid.Services
{
    public class AndroidBackgroundPeriodicSyncWorker : Worker
    {
        public AndroidBackgroundPeriodicSyncWorker(Context context, WorkerParameters workerParams) : base(context, workerParams)
        {
        }

        public override ListenableWorker.Result DoWork()
        {
            // Requires Application.Current to be the App instance, so the Forms app must already
            // be running.
            App app = (App)Xamarin.Forms.Application.Current;
            IBackgroundSyncRunner backgroundSyncRunner = app.Container.Resolve<IBackgroundSyncRunner>();

            // Blocks the worker thread until the sync finishes; success is reported only if it
            // completes without throwing.
            backgroundSyncRunner.ExecuteAsync().Wait();

            return Result.InvokeSuccess();
        }

        public static void Register()
        {
            PeriodicWorkRequest saveRequest = PeriodicWorkRequest.Builder.From<AndroidBackgroundPeriodicSyncWorker>(TimeSpan.FromHours(1))
                .SetConstraints(new Constraints.Builder().SetRequiredNetworkType(NetworkType.Connected).SetRequiresBatteryNotLow(true)
                .Build()).Build();

            // The Replace policy swaps in this request for any existing work with the same name
            // each time Register is called.
            WorkManager.GetInstance(Application.Context).EnqueueUniquePeriodicWork("BackgroundSync", ExistingPeriodicWorkPolicy.Replace, saveRequest);
        }
    }
}
