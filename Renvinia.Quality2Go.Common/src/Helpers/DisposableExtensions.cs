using System;
using System.Reactive.Disposables;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class DisposableExtensions
    {
        public static T DisposeWith<T>(this T item, ViewModelBase viewModel) where T : IDisposable
        {
            viewModel.DisposeOnDestroy(item);
            return item;
        }

        public static T DisposeWith<T>(this T item, SerialDisposable serialDisposable) where T : IDisposable
        {
            serialDisposable.Disposable = item;
            return item;
        }
    }
}
