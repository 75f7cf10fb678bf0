/*
 * Shares scroll state between the views of one Xamarin.Forms page through three Rx subjects stored
 * as hidden attached properties on that Page. Scrolling views push their positions into the page's
 * position subject through RegisterScroller, tagged with the view as sender. PauseScrolling and
 * TriggerScrollBack feed the page's paused and scroll-back subjects. Any element on the same page
 * can call ConnectScrollPositionTransformer to get a derived value that follows downward scrolling
 * up to an end value and drops back toward a scroll-back value on upward scrolling or on a
 * trigger. Views find their page by walking the parent chain, polling until a page appears.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common
{
  public static class PageScrolling
  {
    public static readonly BindableProperty PauseScrollingProperty = BindableProperty.CreateAttached("PauseScrolling", typeof(bool), typeof(PageScrolling), false, BindingMode.TwoWay, null, PauseScrollingPropertyPropertyChanged, null, null, null);

    public static readonly BindableProperty RegisterAsScrollerProperty = BindableProperty.CreateAttached("RegisterAsScroller", typeof(bool), typeof(PageScrolling), false, BindingMode.TwoWay, null, RegisterAsScrollerPropertyChanged, null, null, null);

    /// <summary>
    /// Each of the three subject properties has a default value creator, so each Page lazily gets
    /// its own subject on the first GetValue; the paused subject is a BehaviorSubject starting at
    /// false, so late subscribers see the current state.
    /// </summary>
    private static readonly BindableProperty _scrollingPausedSubjectProperty = BindableProperty.CreateAttached("_scrollingPausedSubject", typeof(ISubject<bool>), typeof(PageScrolling), null, BindingMode.TwoWay, null, null, null, null, _ => new BehaviorSubject<bool>(false));

    private static readonly BindableProperty _scrollPositionSubjectProperty = BindableProperty.CreateAttached("_scrollPositionSubject", typeof(ISubject<(double scrollPosition, object sender)>), typeof(PageScrolling), null, BindingMode.TwoWay, null, null, null, null, _ => new Subject<(double scrollPosition, object sender)>());

    private static readonly BindableProperty _triggerScrollBackSubjectProperty = BindableProperty.CreateAttached("_triggerScrollBackSubject", typeof(ISubject<Unit>), typeof(PageScrolling), null, BindingMode.TwoWay, null, null, null, null, _ => new Subject<Unit>());

    /// <summary>
    /// Resolves the page of this object, now or once it is attached, and feeds its unpaused scroll
    /// positions and scroll-back triggers into the transformer below, with animation off.
    /// </summary>
    public static IObservable<double> ConnectScrollPositionTransformer(this BindableObject @this, double endValue, double scrollBackValue, double scrollDelay = 0, bool log = false)
    {
      if (@this == null)
      {
        throw new ArgumentNullException(nameof(@this));
      }

      return ConnectScrollPositionTransformer(@this.ConnectScrollPosition(), @this.ConnectTriggerScrollBack(), endValue, scrollBackValue, scrollDelay, log, false, 100);
    }

    public static bool GetPauseScrolling(BindableObject view)
    {
      return (bool)view.GetValue(PauseScrollingProperty);
    }

    public static bool GetRegisterAsScroller(BindableObject view)
    {
      return (bool)view.GetValue(RegisterAsScrollerProperty);
    }

    public static void PausePageScrolling(this View view)
    {
      // Only the first RegisterAsScrollerBehavior is used; if none is attached, nothing happens.
      var behavior = view.Behaviors.OfType<RegisterAsScrollerBehavior>().FirstOrDefault();
      behavior?.Pause();
    }

    public static IDisposable RegisterScroller(this View view, IObservable<double> scrollPosition)
    {
      // Every Parent change restarts the page lookup, which polls every 10 ms until an ancestor
      // Page exists, so a view registered before it is placed in the tree still connects later.
      return view.WhenAnyValue(e => e.Parent)
        .DistinctUntilChanged()
        .SelectAndSwitch(_ => Observable.FromAsync(async ct =>
        {
          while (true)
          {
            var p = GetPageFromElement(view);
            if (p != null)
            {
              return p;
            }

            await Task.Delay(10, ct);
          }
        }))
        .DistinctUntilChanged()
        .Select(GetScrollPositionSubject)
        .CombineLatest(scrollPosition, (scrollPositionObserver, c) => (scrollPositionObserver, c))
        .Subscribe(p =>
        {
          p.scrollPositionObserver.OnNext((p.c, view));
        });
    }

    public static void ResumePageScrolling(this View view)
    {
      var behavior = view.Behaviors.OfType<RegisterAsScrollerBehavior>().FirstOrDefault();
      behavior?.Resume();
    }

    public static void SetPauseScrolling(BindableObject view, bool value)
    {
      view.SetValue(PauseScrollingProperty, value);
    }

    public static void SetRegisterAsScroller(BindableObject view, bool value)
    {
      view.SetValue(RegisterAsScrollerProperty, value);
    }

    public static void TriggerScrollBack(this BindableObject @this)
    {
      // Triggers sent before the element has a page are dropped.
      var page = GetPageFromElement(@this);
      if (page == null)
      {
        return;
      }

      GetTriggerScrollBackSubject(page).OnNext(Unit.Default);
    }

    private static IObservable<(double scrollPosition, object sender)> ConnectScrollPosition(this BindableObject bindableObject)
    {
      return bindableObject.GetPageObservable()
        .SelectAndSwitch(page =>
        {
          if (page == null)
          {
            return Observable.Never<(double scrollPosition, object sender)>();
          }

          // DistinctUntilChanged compares position and sender together, so the same position
          // coming from a different view still passes.
          var scrollPositionObservable = GetScrollPositionSubject(page).DistinctUntilChanged();
          var scrollingPausedObservable = GetScrollingPausedSubject(page).DistinctUntilChanged();

          // Prepend(false) lets CombineLatest emit before any pause value arrives; while paused,
          // positions are dropped, and switching pause off emits the latest position again.
          return scrollPositionObservable
            .CombineLatest(scrollingPausedObservable.Prepend(false), (scrollPosition, scrollingIsPaused) => (scrollPosition, scrollingIsPaused))
            .Where(p => !p.scrollingIsPaused)
            .Select(p => p.scrollPosition);
        });
    }

    private static IObservable<double> ConnectScrollPositionTransformer(IObservable<(double scrollPosition, object sender)> scrollPosition, IObservable<Unit> scrollBackTrigger, double endValue, double scrollBackValue, double scrollDelay = 0, bool log = false, bool animate = false, double animateThreshold = 100)
    {
      if (endValue < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(endValue), "Parameter must be >= 0.");
      }

      if (scrollBackValue < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(scrollBackValue), "Parameter must be >= 0.");
      }

      if (scrollBackValue > endValue)
      {
        throw new ArgumentOutOfRangeException(nameof(scrollBackValue), "Parameter must be <= parameter 'endValue'.");
      }

      if (scrollDelay < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(scrollDelay), "Parameter must be >= 0.");
      }

      // The accumulator holds net upward scrolling since the last downward run, kept within 0 to
      // endValue minus scrollBackValue; output is the position capped at endValue minus this
      // amount.
      var minDiffSinceDirectionChangeForScrollBack = 0d;
      var maxDiffSinceDirectionChangeForScrollBack = endValue - scrollBackValue;

      var diffSinceDirectionChangeForScrollBack = minDiffSinceDirectionChangeForScrollBack;

      double lastScrollPosition = 0;

      var output =
        scrollPosition
          .Select(a => (Math.Max(0, a.scrollPosition - scrollDelay), a.sender))
          .Timestamp()
          .CombineLatest(
            scrollBackTrigger
              .Timestamp()
              .Prepend(new Timestamped<Unit>(Unit.Default, DateTimeOffset.MinValue)),
            (c, scrollBackTriggered) => (c.Value.Item1, c.Value.sender, scrollBackTriggered.Timestamp > c.Timestamp))
          .Select(p =>
          {
            var (scrollPosition2, sender, scrollBackTriggered) = p;
            // Example with endValue 100 and scrollBackValue 40 (maximum 60), no delay: positions
            // 50 then 150 leave the accumulator at 0 and give 50 then 100; moving up to 120 adds
            // 30, output min(120, 70) = 70; up to 80 adds 40, clamped to 60, output 40; down to
            // 100 subtracts 20, output 60.
            diffSinceDirectionChangeForScrollBack += lastScrollPosition - scrollPosition2;

            // A trigger sets the accumulator to its maximum, so output becomes min(position,
            // scrollBackValue) at once.
            diffSinceDirectionChangeForScrollBack = scrollBackTriggered
              ? maxDiffSinceDirectionChangeForScrollBack
              : diffSinceDirectionChangeForScrollBack.Clamp(minDiffSinceDirectionChangeForScrollBack, maxDiffSinceDirectionChangeForScrollBack);

            var output2 = Math.Min(scrollPosition2, endValue - diffSinceDirectionChangeForScrollBack);

            if (log)
            {
              Log.ForContext(typeof(PageScrolling))
                .Verbose($@"output: {output2}, diffSinceDirectionChangeForScrollBack: {diffSinceDirectionChangeForScrollBack}, " +
                         $@"scrollPosition: {scrollPosition2}, lastScrollPosition: {lastScrollPosition}, scrollBackTriggered: {scrollBackTriggered}, " +
                         $@"endValue: {endValue}, scrollBackValue: {scrollBackValue}, scrollDelay: {scrollDelay}");
            }

            // The delayed position is stored, so movement inside the delay band adds nothing to
            // the accumulator.
            lastScrollPosition = scrollPosition2;
            // The second item matters only to InterpolateBigChanges, where a change of sender
            // skips animation.
            return (output2, scrollBackTriggered ? scrollBackTrigger : sender);
          });

      if (animate)
      {
        output = output.InterpolateBigChanges(animateThreshold);
      }

      return output.Select(p => p.Item1);
    }

    private static double Clamp(this double value, double min, double max) => Math.Max(min, Math.Min(value, max));

    private static IObservable<Unit> ConnectTriggerScrollBack(this BindableObject bindableObject)
    {
      return bindableObject.GetPageObservable()
        .SelectAndSwitch(page =>
        {
          if (page == null)
          {
            return Observable.Never<Unit>();
          }

          return GetTriggerScrollBackSubject(page);
        });
    }

    /// <summary>
    /// No-op owner for Animation.Commit, which needs an IAnimatable to attach the named animation
    /// to.
    /// </summary>
    private class DummyAnimatable : IAnimatable
    {
      public void BatchBegin()
      {
      }

      public void BatchCommit()
      {
      }
    }

    private static Page GetPageFromElement(BindableObject bindableObject)
    {
      // Starts at the object itself, so a Page returns itself; a non-Element or a subtree with no
      // Page ancestor yields null.
      for (var t = bindableObject as Element; t != null; t = t.RealParent)
      {
        if (t is Page p)
        {
          return p;
        }
      }

      return null;
    }

    private static IObservable<Page> GetPageObservable(this BindableObject bindableObject)
    {
      if (bindableObject == null)
      {
        throw new ArgumentNullException(nameof(bindableObject));
      }

      // A Page resolves to itself at once; a non-Element never emits, so anything built on it
      // stays silent.
      if (bindableObject is Page p)
      {
        return Observable.Return(p);
      }

      if (bindableObject is Element element)
      {
        return element.WhenAnyValue(e => e.Parent)
          .DistinctUntilChanged()
          .SelectAndSwitch(_ => Observable.FromAsync(async ct =>
          {
            while (true)
            {
              var page = GetPageFromElement(element);
              if (page != null)
              {
                return page;
              }

              await Task.Delay(10, ct);
            }
          }))
          .DistinctUntilChanged();
      }

      return Observable.Never<Page>();
    }

    private static ISubject<bool> GetScrollingPausedSubject(Page target)
    {
      // The three getters lock the page around GetValue, so concurrent first reads on one page run
      // the default value creator one at a time.
      lock (target)
      {
        return (ISubject<bool>)target.GetValue(_scrollingPausedSubjectProperty);
      }
    }

    private static ISubject<(double scrollPosition, object sender)> GetScrollPositionSubject(Page target)
    {
      lock (target)
      {
        return (ISubject<(double scrollPosition, object sender)>)target.GetValue(_scrollPositionSubjectProperty);
      }
    }

    private static ISubject<Unit> GetTriggerScrollBackSubject(Page target)
    {
      lock (target)
      {
        return (ISubject<Unit>)target.GetValue(_triggerScrollBackSubjectProperty);
      }
    }

    private static IObservable<(double output, object sender)> InterpolateBigChanges(this IObservable<(double scrollPosition, object sender)> source, double animateThreshold)
    {
      var animatable = new DummyAnimatable();

      // lastOutput and previousSender are shared by all values of this stream and also updated by
      // animation frames, so each jump is measured from the last emitted value.
      var lastOutput = 0d;
      object previousSender = null;

      source = source.SelectAndSwitch(v =>
      {
        var (position, sender) = (v.scrollPosition, v.sender);
        var diff = Math.Abs(lastOutput - position);

        // Jumps smaller than animateThreshold, or values from a sender other than the previous
        // one, pass straight through and become the new baseline.
        if (diff < animateThreshold || previousSender != sender)
        {
          // animation is rather choppy, so only animate bigger scrolls
          lastOutput = position;
          previousSender = sender;
          return Observable.Return(v);
        }

        previousSender = sender;

        return Observable.Create<double>(o =>
          {
            // Animates from lastOutput to the target with SinOut easing over diff milliseconds
            // capped at 250; for example, a jump from 0 to 180 runs 180 ms and one from 0 to 600
            // runs 250 ms.
            new Animation(nv =>
                {
                  lastOutput = nv;
                  o.OnNext(nv);
                }, lastOutput, position, Easing.SinOut)
              .Commit(animatable, @"Scroll", length: (uint)Math.Min(diff, 250));

            return Disposable.Empty;
          })
          .Select(a => (a, sender))
          .Delay(TimeSpan.FromMilliseconds(250), RxApp.MainThreadScheduler);
      });

      return source;
    }

    private static void PauseScrollingPropertyPropertyChanged(BindableObject bindable, object a, object newValue)
    {
      if (newValue is bool b)
      {
        // If the element has no page yet, the pause value is not stored anywhere and is lost.
        var page = GetPageFromElement(bindable);

        if (page != null)
        {
          GetScrollingPausedSubject(page).OnNext(b);
        }
      }
    }

    private static void RegisterAsScrollerPropertyChanged(BindableObject bindable, object a, object newValue)
    {
      if (bindable is View view)
      {
        if (newValue is bool bol)
        {
          if (bol)
          {
            // Adding is skipped when such a behavior exists, so setting true twice leaves one
            // instance, while false removes every instance.
            if (!view.Behaviors.Any(b => b is RegisterAsScrollerBehavior))
            {
              view.Behaviors.Add(new RegisterAsScrollerBehavior());
            }
          }

          if (!bol)
          {
            view.Behaviors.RemoveMany(view.Behaviors.OfType<RegisterAsScrollerBehavior>().ToList());
          }
        }
      }
    }
  }
}
