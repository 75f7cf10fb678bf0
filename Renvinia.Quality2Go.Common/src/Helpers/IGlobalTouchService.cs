/*
 * Touch-event stream; Dropdown uses it to close on outside touches.
 */
using System;

namespace Renvinia.Quality2Go.Common.Helpers
{
	public interface IGlobalTouchService
	{
		IObservable<ITouchInfo> Connect();
	}
}
