namespace Renvinia.Quality2Go.Common.Coordinators
{
	/// <summary>
	///     Provides a common interface for resolving view coordinators.
	///     View coordinators should **only** be implemented in projects that
	///     resolve against a specific version of Xamarin Forms.
	///     In such a situation, it may be required that users subclass
	///     <see cref="ICoordinator" /> and <see cref="ICoordinatorResolver" />
	///     due to namespace collisions.
	/// </summary>
	public interface ICoordinatorResolver
	{
		/// <summary>
		/// Takes the page as object, so this contract stays independent of any Xamarin Forms
		/// version.
		/// </summary>
		ICoordinator TryResolveCoordinatorFor(object page);
	}
}
