/*
 * Turns each async delegate shape into a single Func<CancellationToken, Task<T>> and wraps it in
 * SharingInvoker. The non-generic overloads yield Unit.Default, and delegates that take no token
 * ignore the token they are passed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// A set of utility methods to help with threading
    /// </summary>
    public static class ThreadingHelper
    {
        public static IInvoker ShareInvocations(Func<Task> func)
        {
            return ShareInvocations<Unit>(async _ =>
            {
                // ConfigureAwait(false) lets Unit.Default be returned without going back to the
                // caller's context.
                await func().ConfigureAwait(false);
                return Unit.Default;
            });
        }

        public static IInvoker<T> ShareInvocations<T>(Func<Task<T>> func)
        {
            // The token is discarded here, so cancellation cannot reach this delegate.
            return ShareInvocations<T>(_ => func());
        }

        public static IInvoker ShareInvocations(Func<CancellationToken, Task> func)
        {
            return ShareInvocations<Unit>(async cancellationToken =>
            {
                await func(cancellationToken).ConfigureAwait(false);
                return Unit.Default;
            });
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The returned sequences have the responsibility of disposing them correctly")]
        public static IInvoker<T> ShareInvocations<T>(Func<CancellationToken, Task<T>> func)
        {
            return new SharingInvoker<T>(func);
        }
    }
}
