/*
 * Exception carrying the module and tab names of a tab page that could not be loaded, with the
 * underlying failure as inner exception.
 */
using System;

namespace Renvinia.Quality2Go.MobileApp.Controls
{
	public class DynamicTabNotResolvableException : Exception
	{
		#region Constructors

		public DynamicTabNotResolvableException(string moduleName, string tabName, Exception innerException)
			: base($"Unable to load tab '{tabName}' in module '{moduleName}'", innerException)
		{
			ModuleName = moduleName;
			TabName = tabName;
		}

		#endregion Constructors

		#region Properties

		public string ModuleName { get; }
		public string TabName { get; }

		#endregion Properties
	}
}
