/*
 * A content page that holds a coordinator and, through CoordinatedPageHelper, attaches it to the
 * page and view model whenever the coordinator or the view model changes.
 */
namespace Renvinia.Quality2Go.Common.Coordinators
{
    public class CoordinatedContentPage<TViewModel> : PageBase<TViewModel>, ICoordinatedPage<TViewModel>
        where TViewModel : ViewModelBase
    {
        private ICoordinator _coordinator;

        public virtual bool HasViewModel => true;

        public ICoordinator Coordinator
        {
            get => _coordinator;
            set => CoordinatedPageHelper.SetAndAttach(this, ref _coordinator, value);
        }

        public CoordinatedContentPage()
        {
            // Subscribing here means a later ViewModel assignment also triggers attachment.
            CoordinatedPageHelper.HandlePropertyChanged(this);
        }
    }
}
