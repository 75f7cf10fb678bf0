/*
 * Adds Prism's IActiveAware contract to the view-model base. Setting IsActive raises a ReactiveUI
 * property change, and a subscription made in the constructor turns each distinct value into an
 * IsActiveChanged event on the main thread scheduler.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Prism;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Common
{
    public class ActiveAwareViewModelBase : ViewModelBase, IActiveAware
    {
        bool _isActive;
        public event EventHandler IsActiveChanged;

        public bool IsActive
        {
            get => _isActive;
            set => this.RaiseAndSetIfChanged(ref _isActive, value);
        }

        public ActiveAwareViewModelBase(INavigationService navigationService, ILogger logger) : base(navigationService, logger)
        {
            // WhenAnyValue also emits the starting false, so OnIsActiveChanged can run once before
            // IsActive is ever set.
            this.WhenAnyValue(vm => vm.IsActive)
               .DistinctUntilChanged()
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(_ => OnIsActiveChanged());
        }

        protected virtual void OnIsActiveChanged()
        {
            IsActiveChanged?.Invoke(this, EventArgs.Empty);

        }
    }
}
