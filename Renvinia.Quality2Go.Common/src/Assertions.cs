/*
 * A debug-only extension that writes a warning to the debug output when it is called on the main
 * thread; the Conditional attribute removes every call in non-DEBUG builds.
 */
using System.Diagnostics;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.Common
{
    public static class Assertions
    {
        /// <summary>
        /// Cleared on the first NotImplementedInReferenceAssemblyException, so later calls skip the
        /// MainThread query.
        /// </summary>
        static bool _isMainThreadSupported = true;

        [Conditional("DEBUG")]
        public static void AssertNotOnMainThread(this object obj)
        {
            try
            {
                if (_isMainThreadSupported && MainThread.IsMainThread)
                    Debug.WriteLine("This operation should not be executed on the main thread");
            }
            catch (NotImplementedInReferenceAssemblyException)
            {
                // This API is not available on this platform.
                _isMainThreadSupported = false;
            }
        }
    }
}
