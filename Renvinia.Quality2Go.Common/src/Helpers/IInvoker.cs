/*
 * Invocation contracts: an asynchronous cancellable run, a pause that returns a disposable, and a
 * variant that returns a typed result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Common.Helpers
{
	public interface IInvoker
	{
		Task InvokeAsync(CancellationToken cancellationToken = default);

		Task<IDisposable> PauseInvocationsAsync();
	}

	public interface IInvoker<T> : IInvoker
	{
		new Task<T> InvokeAsync(CancellationToken cancellationToken = default);
	}
}
