/*
 * Attaches to a ListView, CollectionView or ScrollView and hands PageScrolling.RegisterScroller a
 * stream of that control's vertical scroll offsets. Each stream starts with a prepended value. It
 * then repeats the latest offset whenever the control becomes visible or its opacity rises above
 * zero, and for the list controls also when the items source raises collection changes. While
 * paused, offsets are dropped. One SerialDisposable holds the current registration, so a new
 * registration replaces the previous one and detaching disposes it.
 */
using System;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common
{
    public class RegisterAsScrollerBehavior : Behavior
    {
        /// <summary>
        /// Assigning a new registration disposes the previous one, so each behavior instance keeps
        /// at most one control's stream alive.
        /// </summary>
        private readonly SerialDisposable _subscription = new SerialDisposable();
        /// <summary>
        /// Starts false so the streams emit at once, since the BehaviorSubject replays its current
        /// value to each subscriber.
        /// </summary>
        private readonly ISubject<bool> _isPaused = new BehaviorSubject<bool>(false);

        public void Pause()
        {
            // While true, every stream filters its values out; on Resume the CombineLatest pairs
            // the last offset with false, so that offset is emitted again.
            _isPaused.OnNext(true);
        }
        
        public void Resume()
        {
            _isPaused.OnNext(false);
        }
        
        /// <summary>
        /// Bindables of any other type are ignored, leaving an earlier registration in place.
        /// </summary>
        protected override void OnAttachedTo(BindableObject bindable)
        {
            if (bindable is ListView lv)
            {
                RegisterScroller(lv);
                return;
            }

            if (bindable is CollectionView cv)
            {
                RegisterScroller(cv);
                return;
            }

            if (bindable is ScrollView sv)
            {
                RegisterScroller(sv);
            }
            
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            // Disposing the registration also unsubscribes the Scrolled handlers added through
            // FromEvent.
            _subscription.Disposable = null;
        }

        private void RegisterScroller(ListView listView)
        {
            // Both locals are captured by the Do lambda and live as long as this subscription;
            // lastScrollY starts at -1 so the first real offset always counts as changed.
            var errorCorrection = 0.0;
            var lastScrollY = -1d;
            
            _subscription.Disposable = PageScrolling.RegisterScroller(
                listView,
                Observable
                    .FromEvent<EventHandler<ScrolledEventArgs>, ScrolledEventArgs>(
                        a => (s, e) => a(e),
                        h => listView.Scrolled += h,
                        h => listView.Scrolled -= h)
                    .Prepend(new ScrolledEventArgs(0, 0))
                    .Select(e => e.ScrollY)
                    .Prepend(0)
                    .CombineLatest(
                        listView.WhenAnyValue(c => c.ItemsSource)
                            .SelectAndSwitch(s =>
                            {
                                // Sources that cannot report changes yield Never, and the Prepend
                                // below still gives CombineLatest its first value.
                                if (!(s is INotifyCollectionChanged collection))
                                {
                                    return Observable.Never<Unit>();
                                }

                                return collection.ObserveCollectionChanges().Select(_ => Unit.Default);
                            })
                            .Prepend(Unit.Default),
                        (e, _) => e)
                    .CombineLatest(
                        listView.WhenAnyValue(v => v.IsVisible).Where(v => v).Select(_ => Unit.Default).Prepend(Unit.Default),
                        (scrollY, _) => scrollY)
                    .CombineLatest(
                        listView.WhenAnyValue(v => v.Opacity).Where(v => v > 0).Select(_ => Unit.Default).Prepend(Unit.Default),
                        (e, _) => e)
                    .Do(scrollY =>
                        {
                            // A change above 0.001 is a real scroll, so the correction is cleared.
                            // An unchanged value is a repeat caused by items, visibility or
                            // opacity. If it exceeds RowHeight times the logical child count, the
                            // whole offset is subtracted: RowHeight 40, 5 children, repeated
                            // ScrollY 300 gives a correction of 300 and an emitted 0.
                            if (Math.Abs(lastScrollY - scrollY) > 0.001)
                            {
                                errorCorrection = 0;
                            }
                            else if (listView.RowHeight * listView.LogicalChildren.Count < scrollY)
                            {
                                errorCorrection = scrollY;
                            }

                            // Keeps the subtracted amount no larger than the offset, so a positive
                            // offset never turns negative.
                            if (errorCorrection > scrollY)
                            {
                                errorCorrection = scrollY;
                            }
                            lastScrollY = scrollY;
                        })
                    .Select(scrollY => scrollY - errorCorrection)
                    .CombineLatest(_isPaused,
                        (v, isPaused) => (v, isPaused))
                    .Where(t => !t.isPaused)
                    .Select(t => t.v));
        }
        
        private void RegisterScroller(ScrollView scrollView)
        {           
            // There is no items source here and no correction, so only visibility and opacity
            // cause repeats of the last offset.
            _subscription.Disposable = PageScrolling.RegisterScroller(
                scrollView ,
                Observable
                    .FromEvent<EventHandler<ScrolledEventArgs>, ScrolledEventArgs>(
                        a => (s, e) => a(e),
                        h => scrollView.Scrolled += h,
                        h => scrollView.Scrolled -= h)
                    .Prepend(new ScrolledEventArgs(0,0))
                    .CombineLatest(
                        scrollView.WhenAnyValue(v => v.IsVisible).Where(v => v).Select(_ => Unit.Default).Prepend(Unit.Default),
                        (e, _) => e)
                    .CombineLatest(
                        scrollView.WhenAnyValue(v => v.Opacity).Where(v => v > 0).Select(_ => Unit.Default).Prepend(Unit.Default),
                        (e, _) => e)
                    .Select(e => e.ScrollY)
                    .CombineLatest(_isPaused, 
                        (v, isPaused) => (v, isPaused))
                    .Where(t => !t.isPaused)
                    .Select(t => t.v));
        }

        private void RegisterScroller(CollectionView collectionView)
        {
            // The prepended empty event args let every CombineLatest below emit before the first
            // real scroll.
            var scrolledEvents = Observable
                .FromEvent<EventHandler<ItemsViewScrolledEventArgs>, ItemsViewScrolledEventArgs>(
                    a => (s, e) => a(e),
                    h => collectionView.Scrolled += h,
                    h => collectionView.Scrolled -= h)
                .Prepend(new ItemsViewScrolledEventArgs())
                .CombineLatest(
                    collectionView.WhenAnyValue(c => c.ItemsSource)
                        .SelectAndSwitch(s =>
                        {
                            if (!(s is INotifyCollectionChanged collection))
                            {
                                return Observable.Never<Unit>();
                            }

                            return collection.ObserveCollectionChanges().Select(_ => Unit.Default);
                        })
                        .Prepend(Unit.Default),
                    (e, _) => e)
                .CombineLatest(
                    collectionView.WhenAnyValue(v => v.IsVisible).Where(v => v).Select(_ => Unit.Default).Prepend(Unit.Default),
                    (e, _) => e
                ).CombineLatest(
                    collectionView.WhenAnyValue(v => v.Opacity).Where(v => v > 0).Select(_ => Unit.Default).Prepend(Unit.Default),
                    (e, _) => e
                );

            IObservable<double> adjustedScrolls;

            // On Android, a positive offset is treated as stale when item 0 is first visible and
            // the vertical delta is about zero. In that case it becomes the correction. The
            // correction is only lowered afterwards: offset 150 with delta 0 gives 0, a later 80
            // lowers it to 80 and gives 0, and a later 400 gives 320.
            if (Device.RuntimePlatform == Device.Android)
            {
                var errorCorrection = 0.0;
                adjustedScrolls = scrolledEvents
                    .Do(e =>
                    {
                        if (e.FirstVisibleItemIndex == 0 && Math.Abs(e.VerticalDelta) <= 0.001 && e.VerticalOffset > 0)
                        {
                            errorCorrection = e.VerticalOffset;
                        }

                        if (errorCorrection > e.VerticalOffset && e.VerticalOffset > 0)
                        {
                            errorCorrection = e.VerticalOffset;
                        }
                    })
                    .Select(e => e.VerticalOffset - errorCorrection);
            }
            else
            {
                // Other platforms pass VerticalOffset through unchanged.
                adjustedScrolls = scrolledEvents.Select(e => e.VerticalOffset);
            }

            // The pause gate is applied after the platform-specific adjustment, so a paused stream
            // emits nothing at all.
            adjustedScrolls = adjustedScrolls
                .CombineLatest(_isPaused, 
                    (v, isPaused) => (v, isPaused))
                .Where(t => !t.isPaused)
                .Select(t => t.v);
            
            _subscription.Disposable = PageScrolling.RegisterScroller(collectionView, adjustedScrolls);
        }
    }
}
