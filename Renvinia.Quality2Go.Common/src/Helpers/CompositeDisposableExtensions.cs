using System;
using System.Reactive.Disposables;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class CompositeDisposableExtensions
    {
        /// <summary>
        /// Adds the item to the composite; with removeOnDispose the returned handle disposes the
        /// item and takes it out of the composite again.
        /// </summary>
        public static IDisposable DisposeWith(this IDisposable item, CompositeDisposable composite, bool removeOnDispose)
        {
            composite.Add(item);
            return removeOnDispose ? Disposable.Create(() => composite.Remove(item)) : item;
        }
    }
}
