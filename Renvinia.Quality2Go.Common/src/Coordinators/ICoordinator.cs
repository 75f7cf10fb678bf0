namespace Renvinia.Quality2Go.Common.Coordinators
{
	/// <summary>
	///     Provides a common interface for all view coordinators.
	///     View coordinators should **only** be implemented in projects that
	///     target a specific version of Xamarin Forms.
	///     In such a situation, it may be required that users subclass
	///     <see cref="ICoordinator" /> due to namespace collisions.
	/// </summary>
	public interface ICoordinator
	{
		/// <summary>
		/// Page and view model are typed as object, keeping this contract free of Xamarin Forms
		/// types.
		/// </summary>
		void AttachToPage(object page, object viewModel);

		void DetachFromPage();
	}
}
