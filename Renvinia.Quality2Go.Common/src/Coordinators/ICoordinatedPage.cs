using System.ComponentModel;

namespace Renvinia.Quality2Go.Common.Coordinators
{
	/// <summary>
	///     Interface for a non-viewModel specific view base.
	///     Used to perform operations on a view that does not implement <see cref="ICoordinatedPage{TViewModel}" />
	///     Use <see cref="ICoordinatedPage{TViewModel}" /> in most other cases!
	/// </summary>
	public interface ICoordinatedPage
	{
		/// <summary>
		/// Settable, so a coordinator can be assigned to a page after the page exists.
		/// </summary>
		ICoordinator Coordinator { get; set; }
	}

	/// <summary>
	///     Required implementation for all view classes that will
	///     work with coordinators.
	/// </summary>
	public interface ICoordinatedPage<out TViewModel> : ICoordinatedPage, INotifyPropertyChanged
		where TViewModel : class
	{
		/// <summary>
		/// Lets callers check for a view model before reading ViewModel.
		/// </summary>
		bool HasViewModel { get; }

		TViewModel ViewModel { get; }
	}
}
