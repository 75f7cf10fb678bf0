using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Prism.Navigation;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Common
{
    /// <summary>
    /// Base of the app's view models: the page's navigation service, a logger, a loading flag and
    /// the subscriptions that end when the page is destroyed.
    /// </summary>
    public partial class ViewModelBase : ReactiveObject, IDestructible, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private ObservableAsPropertyHelper<bool> _isLoading;

        public ViewModelBase(INavigationService navigationService, ILogger logger)
        {
            NavigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public INavigationService NavigationService { get; }

        public ILogger Logger { get; }

        public bool IsLoading => _isLoading?.Value ?? false;

        public IObservable<bool> IsLoadingObservable => this.WhenAnyValue(vm => vm.IsLoading);

        /// <summary>
        /// IsLoading starts at initialValue and then follows the observable on the main thread.
        /// </summary>
        protected void ConfigureIsLoading(IObservable<bool> isLoadingObservable, bool initialValue = true)
        {
            _isLoading = isLoadingObservable
                .ToProperty(this, nameof(IsLoading), initialValue, false, RxApp.MainThreadScheduler)
                .DisposeWith(this);
        }

        /// <summary>
        /// IsLoading is true until the first-load signal completes.
        /// </summary>
        protected void ConfigureIsLoading(IObservable<Unit> firstLoad) =>
            ConfigureIsLoading(firstLoad.LastOrDefaultAsync().Select(_ => false));

        /// <summary>
        /// Disposes the item with this view model; disposing the result takes it out again.
        /// </summary>
        public IDisposable DisposeOnDestroy(IDisposable disposable)
        {
            _disposables.Add(disposable);
            return Disposable.Create(() => _disposables.Remove(disposable));
        }

        public virtual void Destroy() => Dispose();

        public void Dispose() => _disposables.Dispose();
    }
}
