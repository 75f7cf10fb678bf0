/*
 * Tabbed-page counterpart of CoordinatedContentPage, built on ReactiveTabbedPage, with the same
 * Coordinator property and the same attach-on-change wiring through CoordinatedPageHelper.
 */
using ReactiveUI.XamForms;

namespace Renvinia.Quality2Go.Common.Coordinators
{
    public class CoordinatedTabbedPage<TViewModel> : ReactiveTabbedPage<TViewModel>, ICoordinatedPage<TViewModel>
        where TViewModel : ViewModelBase
    {
        private ICoordinator _coordinator;

        /// <summary>
        /// Override this to return false to let the coordinator attach while ViewModel is null.
        /// </summary>
        public virtual bool HasViewModel => true;

        public ICoordinator Coordinator
        {
            get => _coordinator;
            set => CoordinatedPageHelper.SetAndAttach(this, ref _coordinator, value);
        }

        public CoordinatedTabbedPage()
        {
            CoordinatedPageHelper.HandlePropertyChanged(this);
        }
    }
}
