using System;
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// Binds a change set stream to a collection on the main thread (the collection feeds views),
    /// calls onNext after each change set and ends with the view model. Sorted change sets keep their
    /// order in the collection.
    /// </summary>
    public static class DynamicDataExtensions
    {
        public static IDisposable BindAndSubscribe<T, TKey>(this IObservable<ISortedChangeSet<T, TKey>> source,
            ref ReadOnlyObservableCollection<T> readOnlyObservableCollection, ViewModelBase viewModel, Action<IChangeSet<T, TKey>> onNext = null) =>
            source.ObserveOn(RxApp.MainThreadScheduler).Bind(out readOnlyObservableCollection).Subscribe(onNext ?? (_ => { })).DisposeWith(viewModel);

        public static IDisposable BindAndSubscribe<T, TKey>(this IObservable<IChangeSet<T, TKey>> source,
            ref ReadOnlyObservableCollection<T> readOnlyObservableCollection, ViewModelBase viewModel, Action<IChangeSet<T, TKey>> onNext = null) =>
            source.ObserveOn(RxApp.MainThreadScheduler).Bind(out readOnlyObservableCollection).Subscribe(onNext ?? (_ => { })).DisposeWith(viewModel);

        public static IDisposable BindAndSubscribe<T, TKey>(this IObservable<ISortedChangeSet<T, TKey>> source,
            IObservableCollection<T> target, ViewModelBase viewModel, Action<ISortedChangeSet<T, TKey>> onNext = null) =>
            source.ObserveOn(RxApp.MainThreadScheduler).Bind(target).Subscribe(onNext ?? (_ => { })).DisposeWith(viewModel);

        public static IDisposable BindAndSubscribe<T, TKey>(this IObservable<IChangeSet<T, TKey>> source,
            IObservableCollection<T> target, ViewModelBase viewModel, Action<IChangeSet<T, TKey>> onNext = null) =>
            source.ObserveOn(RxApp.MainThreadScheduler).Bind(target, 25).Subscribe(onNext ?? (_ => { })).DisposeWith(viewModel);

        public static IDisposable BindAndSubscribe<T>(this IObservable<IChangeSet<T>> source,
            out ReadOnlyObservableCollection<T> readOnlyObservableCollection, ViewModelBase viewModel, Action<IChangeSet<T>> onNext = null) =>
            source.ObserveOn(RxApp.MainThreadScheduler).Bind(out readOnlyObservableCollection).Subscribe(onNext ?? (_ => { })).DisposeWith(viewModel);
    }
}
