/*
 * Gives a content view a view model located by Prism's ViewModelLocationProvider, created either
 * in the constructor or later through SetViewModel. The constructor also watches the
 * BindingContext and Parent chain for the nearest ViewModelBase. When this view's model is itself
 * a ViewModelBase, it is registered with that ancestor through DisposeOnDestroy, and the
 * registration is replaced whenever the ancestor changes.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading;
using System.Reactive.Subjects;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Essentials;

using Prism.Mvvm;
using Prism.Common;

using ReactiveUI;

using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.Common.Controls
{
    public class ContentViewWithViewModel<TViewModel> : ContentView
    {
        private TViewModel _viewModel;

        public TViewModel ViewModel
        {
            get => _viewModel;
            private set { _viewModel = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// With deferViewModelCreation true, ViewModel stays null until a subclass calls
        /// SetViewModel.
        /// </summary>
        public ContentViewWithViewModel(bool deferViewModelCreation)
        {
            if (!deferViewModelCreation)
            {
                SetViewModel();
            }

            // Assigning a new Disposable disposes the previous one, so only the registration with
            // the current ancestor stays active; assigning null just releases the old one.
            var disposeOnDestroy = new SerialDisposable();
            GetNearestViewModelBaseObservable(this)
                .DistinctUntilChanged()
                .Subscribe(parentViewModel =>
                {
                    if (ViewModel is ViewModelBase vm)
                    {
                        if (parentViewModel != null)
                        {
                            disposeOnDestroy.Disposable = parentViewModel.DisposeOnDestroy(vm);
                        }
                        else
                        {
                            disposeOnDestroy.Disposable = null;
                        }
                    }
                });
        }

        public ContentViewWithViewModel() : this(false)
        {
        }

        protected virtual TViewModel InstantiateViewModel()
        {
            TaskCompletionSource<TViewModel> tcs = new TaskCompletionSource<TViewModel>();
            // The callback must run synchronously inside AutoWireViewModelChanged; the IsCompleted
            // check turns a skipped or later callback into an exception, and the cast throws if
            // the located model is not a TViewModel.
            ViewModelLocationProvider.AutoWireViewModelChanged(this, (v, vm) => { tcs.SetResult((TViewModel)vm);});
            if (!tcs.Task.IsCompleted) throw new InvalidOperationException("ViewModel should have been set at this point. AutoWireViewModelChanged semantics appear to have changed.");
            return tcs.Task.Result;
        }

        protected void SetViewModel()
        {
            // Creates a model only when none exists, so repeated calls keep the first instance.
            if (ViewModel == null) ViewModel = InstantiateViewModel();
        }

        static IObservable<ViewModelBase> GetNearestViewModelBaseObservable(Element element)
        {
            if (element == null)
                return Observable.Return((ViewModelBase)null);

            // Each change of BindingContext or Parent re-evaluates the pair: a ViewModelBase
            // context wins, otherwise the search recurses into the parent, and at the root it
            // yields null. For example, a view whose context is a plain object under a page bound
            // to a ViewModelBase yields that page's model.
            return element
                .WhenAnyValue(e => e.BindingContext, e => e.Parent, (bc, parent) => (bc, parent))
                .SelectAndSwitch(p =>
                {
                    if (p.bc is ViewModelBase vm)
                        return Observable.Return(vm);
                    else if (p.parent != null)
                        return GetNearestViewModelBaseObservable(p.parent);
                    else
                        return Observable.Return((ViewModelBase)null);
                });
        }
    }
}
