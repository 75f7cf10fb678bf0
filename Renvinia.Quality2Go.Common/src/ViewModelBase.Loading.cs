using System;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;

namespace Renvinia.Quality2Go.Common
{
    public partial class ViewModelBase
    {
        private BehaviorSubject<bool> _started;
        private int _startedCount;

        /// <summary>
        /// IsLoading is true until every token handed out here is disposed (disposing twice
        /// counts once).
        /// </summary>
        protected IDisposable StartLoading()
        {
            if (_started == null)
            {
                _started = new BehaviorSubject<bool>(false);
                ConfigureIsLoading(_started, false);
            }

            _started.OnNext(Interlocked.Increment(ref _startedCount) > 0);
            return Disposable.Create(() => _started.OnNext(Interlocked.Decrement(ref _startedCount) > 0));
        }
    }
}
