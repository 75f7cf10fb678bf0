using System;
using System.Diagnostics;

namespace Renvinia.Quality2Go.Common
{
    public static class Build
    {
        public static bool IsDebugBuild =>
#if DEBUG
            true;
#else
            false;
#endif


        public static bool IsDebuggerAttached => Debugger.IsAttached;

        [Conditional("DEBUG")]
        public static void WhenDebugging(Action action)
        {
            if(IsDebuggerAttached)
                action?.Invoke();
        }
    }
}
