/*
 * Connectivity levels, and a contract reporting the current level plus a stream of its changes.
 */
using System;

namespace Renvinia.Quality2Go.Common.Helpers
{
	public enum ConnectivityLevel
	{
		Offline,
		Metered,
		UnMetered
	}

	/// <summary>
	///     Provides information about connectivity
	/// </summary>
	public interface IConnectivity
	{
		ConnectivityLevel Level { get; }

		IObservable<ConnectivityLevel> ConnectChanges();
	}
}
