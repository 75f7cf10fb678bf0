// Stand-in for Xamarin.Essentials MainThread. Plumbing: the platform host calls
// MainThread.SetMainThread(context, threadId) from its UI thread; until then IsMainThread is
// false and BeginInvokeOnMainThread runs the action on the thread pool.
using System;
using System.Threading;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        private static SynchronizationContext _context;
        private static int _threadId = -1;

        public static void SetMainThread(SynchronizationContext context, int threadId)
        {
            _context = context;
            _threadId = threadId;
        }

        public static bool IsMainThread => _context != null && Environment.CurrentManagedThreadId == _threadId;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else if (_context != null)
                _context.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }
    }

    public class NotImplementedInReferenceAssemblyException : NotImplementedException
    {
        public NotImplementedInReferenceAssemblyException()
            : base("This functionality is not implemented in the portable version of this assembly.")
        {
        }
    }
}
