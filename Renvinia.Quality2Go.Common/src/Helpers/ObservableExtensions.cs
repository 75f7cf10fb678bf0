/*
 * Extension helpers for Rx and ReactiveUI. They build observers from optional delegates, run
 * asynchronous side effects strictly in sequence, log stream events to Serilog and switch to the
 * latest inner stream. They also register subscriptions and ObservableAsPropertyHelper instances
 * with a ViewModelBase through DisposeWith, and turn a stream's end into a Task. Each family of
 * overloads forwards to one implementation, and that implementation holds the argument checks.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Serilog;
using Serilog.Events;

// ReSharper disable once CheckNamespace
namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// A missing onNext becomes a no-op. The switch picks the Observer.Create overload that
        /// matches which of onError and onCompleted were supplied, so a null handler is never
        /// passed on.
        /// </summary>
        public static IObserver<T> CreateObserver<T>([CanBeNull] Action<T> onNext = null, [CanBeNull] Action<Exception> onError = null, [CanBeNull] Action onCompleted = null)
        {
            onNext ??= v => { };

            return (onError, onCompleted) switch
            {
                (null, null) => Observer.Create(onNext),
                (null, _) => Observer.Create(onNext, onCompleted),
                (_, null) => Observer.Create(onNext, onError),
                _ => Observer.Create(onNext, onError, onCompleted),
            };
        }

        /// <summary>
        /// Runs an async callback for each notification and holds back the next notification until
        /// that callback finishes. Every notification is materialized, wrapped in FromAsync and
        /// chained with Concat, so callbacks never overlap, and the original value, error or
        /// completion is re-emitted afterwards in order. A callback that throws ends the resulting
        /// stream with that exception.
        /// </summary>
        public static IObservable<T> DoAsync<T>(this IObservable<T> source, Func<T, Task> onNext, Func<Exception, Task> onError = null,
                                                Func<Task> onCompleted = null, IScheduler scheduler = null)
        {
            async Task<Notification<T>> FunctionAsync(Notification<T> v)
            {
                switch (v.Kind)
                {
                    case NotificationKind.OnNext:
                        await (onNext?.Invoke(v.Value) ?? Task.CompletedTask).ConfigureAwait(true);
                        break;
                    case NotificationKind.OnError:
                        await (onError?.Invoke(v.Exception) ?? Task.CompletedTask).ConfigureAwait(true);
                        break;
                    case NotificationKind.OnCompleted:
                        await (onCompleted?.Invoke() ?? Task.CompletedTask).ConfigureAwait(true);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                return v;
            }

            // With a scheduler, FromAsync starts each callback on that scheduler; without one,
            // FromAsync uses its default.
            IObservable<Notification<T>> Function(Notification<T> v) => scheduler == null ? Observable.FromAsync(() => FunctionAsync(v)) : Observable.FromAsync(() => FunctionAsync(v), scheduler);
            return source.Materialize()
                         .Select(Function)
                         .Concat()
                         .Dematerialize();
        }

        /// <summary>
        /// Logs every OnNext, OnError and OnCompleted, tagged with context. When context is not
        /// given it defaults to the caller's member name and line, producing messages such as
        /// "Load:42|OnNext(...)". Errors are logged at Error level unless logErrorsAsError is
        /// false.
        /// </summary>
        public static IObservable<T> Log<T>(this IObservable<T> observable, ILogger logger, string context = null, LogEventLevel level = LogEventLevel.Verbose, bool logErrorsAsError = true,
            [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            if (observable == null)
            {
                throw new ArgumentNullException(nameof(observable));
            }
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            // The level is checked once, when Log is called. If the level is disabled at that
            // moment, the stream is returned unwrapped, and enabling the level later has no effect
            // on it.
            if (!logger.IsEnabled(level))
            {
                return observable;
            }

            context ??= $"{callerMemberName}:{callerLineNumber}";
            var errorLevel = logErrorsAsError ? LogEventLevel.Error : level;
            // The doubled braces survive string interpolation as {Value}, so Serilog receives the
            // value as a structured property.
            return observable.Do(v => logger.Write(level, $"{context}|OnNext({{Value}})", v),
                                 e => logger.Write(errorLevel, $"{context}|OnError({{Value}})", e),
                                 () => logger.Write(level, $"{context}|OnCompleted()"));
        }

        /// <summary>
        /// Switch follows only the newest inner observable and unsubscribes from the previous one
        /// when the source emits again. In the Task overloads, results from tasks that finish after
        /// a newer source value are therefore dropped.
        /// </summary>
        [NotNull]
        public static IObservable<TResult> SelectAndSwitch<TSource, TResult>([NotNull] this IObservable<TSource> source, [NotNull] Func<TSource, IObservable<TResult>> selector)
        {
            return source.Select(selector).Switch();
        }

        [NotNull]
        public static IObservable<TResult> SelectAndSwitch<TSource, TResult>([NotNull] this IObservable<TSource> source, [NotNull] Func<TSource, int, IObservable<TResult>> selector)
        {
            return source.Select(selector).Switch();
        }

        [NotNull]
        public static IObservable<TResult> SelectAndSwitch<TSource, TResult>([NotNull] this IObservable<TSource> source, [NotNull] Func<TSource, Task<TResult>> selector)
        {
            return source.Select(selector).Switch();
        }

        [NotNull]
        public static IObservable<TResult> SelectAndSwitch<TSource, TResult>([NotNull] this IObservable<TSource> source, [NotNull] Func<TSource, int, Task<TResult>> selector)
        {
            return source.Select(selector).Switch();
        }

        /// <summary>
        /// Subscribes with the given observer, or with a no-op observer if none is given. The
        /// subscription is registered with the view model through DisposeWith, and the same
        /// IDisposable is returned so the caller can also end it early.
        /// </summary>
        [MustUseReturnValue]
        public static IDisposable SubscribeWithDisposer<T>(this IObservable<T> @this, ViewModelBase viewModel, IObserver<T> observer = null)
        {
            if (@this == null)
            {
                throw new ArgumentNullException(nameof(@this));
            }

            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            return @this.Subscribe(observer ?? CreateObserver<T>()).DisposeWith(viewModel);
        }

        [MustUseReturnValue]
        public static IDisposable SubscribeWithDisposer<T>(this IObservable<T> @this, ViewModelBase viewModel, Action<T> onNext, Action<Exception> onError = null,
                                                           Action onCompleted = null)
        {
            return @this.SubscribeWithDisposer(viewModel, CreateObserver(onNext, onError, onCompleted));
        }

        /// <summary>
        /// Binds the stream to the named property with ReactiveUI's ToProperty on
        /// RxApp.MainThreadScheduler, so values reach the property on the main thread. The helper
        /// is then registered with connectWith through DisposeWith. A blank property name is
        /// rejected with ArgumentNullException.
        /// </summary>
        [MustUseReturnValue]
        public static ObservableAsPropertyHelper<TProperty> ToPropertyWithDisposer<TOwner, TProperty>(this IObservable<TProperty> @this, TOwner owner, string property,
                                                                                                      TProperty initialValue,
                                                                                                      ViewModelBase connectWith, bool deferSubscription = false)
            where TOwner : class, IReactiveObject
        {
            if (@this == null)
            {
                throw new ArgumentNullException(nameof(@this));
            }
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            if (string.IsNullOrWhiteSpace(property))
            {
                throw new ArgumentNullException(nameof(property));
            }
            if (connectWith == null)
            {
                throw new ArgumentNullException(nameof(connectWith));
            }

            return @this.ToProperty(owner, property, initialValue, deferSubscription, RxApp.MainThreadScheduler).DisposeWith(connectWith);
        }

        [MustUseReturnValue]
        public static ObservableAsPropertyHelper<TProperty> ToPropertyWithDisposer<TOwner, TProperty>(this IObservable<TProperty> @this, TOwner owner, string property,
                                                                                                      ViewModelBase connectWith, bool deferSubscription = false)
            where TOwner : class, IReactiveObject
        {
            // The property starts out as default(TProperty).
            return @this.ToPropertyWithDisposer(owner, property, default, connectWith, deferSubscription);
        }

        [MustUseReturnValue]
        public static ObservableAsPropertyHelper<T> ToPropertyWithDisposer<T>(this IObservable<T> @this, ViewModelBase viewModel, string property, T initialValue = default,
                                                                              bool deferSubscription = false)
        {
            // The view model serves as both the property owner and the disposer.
            return @this.ToPropertyWithDisposer(viewModel, property, initialValue, viewModel, deferSubscription);
        }

        public static IObservable<Unit> ToUnit<T>(this IObservable<T> observable)
        {
            return observable.Select(_ => Unit.Default);
        }

        /// <summary>
        /// Returns a task that ignores values, completes when the stream completes and faults with
        /// the stream's error. The Try calls keep whichever outcome comes first, so cancelling
        /// after the stream has ended only disposes the finished subscription.
        /// </summary>
        public static Task WhenCompleted<T>(this IObservable<T> observable, CancellationToken cancellationToken = default)
        {
            var tcs = new TaskCompletionSource<Unit>();
            var subscription = observable.SubscribeSafe(Observer.Create<T>(
                _ => { },
                e =>
                {
                    tcs.TrySetException(e);
                },
                () =>
                {
                    tcs.TrySetResult(Unit.Default);
                }));

            // Cancelling disposes the subscription and cancels the returned task.
            cancellationToken.Register(() =>
            {
                subscription.Dispose();
                tcs.TrySetCanceled(cancellationToken);
            });

            return tcs.Task;
        }
    }
}
