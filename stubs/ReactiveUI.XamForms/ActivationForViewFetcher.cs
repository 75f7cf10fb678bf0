// Stand-in for ReactiveUI.XamForms (not served by the package registry): tells ReactiveUI's
// WhenActivated when a Forms page appears/disappears and when a view is attached to/detached from a parent.
using System;
using System.Reactive.Linq;
using System.Reflection;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        private static readonly object Sync = new object();
        private static object _registeredIn;

        /// <summary>Registers an instance in Splat's current locator unless it is already there.</summary>
        public static void EnsureRegistered()
        {
            lock (Sync)
            {
                var resolver = Locator.CurrentMutable;
                if (ReferenceEquals(resolver, _registeredIn))
                    return;
                resolver.RegisterConstant(new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
                _registeredIn = resolver;
            }
        }

        /// <summary>
        /// Cell types get 0 here, whereas ReactiveUI.XamForms also gives them 10 and activates
        /// them.
        /// </summary>
        public int GetAffinityForView(Type view) =>
            typeof(Page).GetTypeInfo().IsAssignableFrom(view.GetTypeInfo()) || typeof(View).GetTypeInfo().IsAssignableFrom(view.GetTypeInfo()) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is Page page)
            {
                return Observable.Merge(
                        Observable.FromEventPattern(h => page.Appearing += h, h => page.Appearing -= h).Select(_ => true),
                        Observable.FromEventPattern(h => page.Disappearing += h, h => page.Disappearing -= h).Select(_ => false))
                    .DistinctUntilChanged();
            }

            if (view is Element element)
            {
                return Observable.FromEventPattern<System.ComponentModel.PropertyChangedEventHandler, System.ComponentModel.PropertyChangedEventArgs>(
                        h => element.PropertyChanged += h, h => element.PropertyChanged -= h)
                    .Where(e => e.EventArgs.PropertyName == nameof(Element.Parent))
                    .Select(_ => element.Parent != null)
                    .StartWith(element.Parent != null)
                    .DistinctUntilChanged();
            }

            return Observable.Empty<bool>();
        }
    }
}
