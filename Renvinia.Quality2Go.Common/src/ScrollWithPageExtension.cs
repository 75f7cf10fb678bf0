using System;
using System.Globalization;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Common
{
    /// <summary>
    /// XAML markup for a translation that follows the page's scrolling: the target property gets
    /// minus the scrolled distance (capped at EndValue, see PageScrolling), passed through Converter.
    /// HideWhenAtEndValue hides the element once EndValue is reached (by opacity with
    /// HideUsingOpacity).
    /// </summary>
    public class ScrollWithPageExtension : IMarkupExtension<double>
    {
        private double? _scrollBackValue;

        public IValueConverter Converter { get; set; }

        public double EndValue { get; set; }

        /// <summary>
        /// Defaults to EndValue, i.e. scrolling up does not bring the element back early.
        /// </summary>
        public double ScrollBackValue
        {
            get => _scrollBackValue ?? EndValue;
            set => _scrollBackValue = value;
        }

        public double ScrollDelay { get; set; }

        public bool HideWhenAtEndValue { get; set; }

        public bool HideUsingOpacity { get; set; }

        public double ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (target?.TargetObject is VisualElement element && target.TargetProperty is BindableProperty property)
            {
                element.ConnectScrollPositionTransformer(EndValue, ScrollBackValue, ScrollDelay)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(value =>
                    {
                        element.SetValue(property, Convert(-value));
                        if (HideWhenAtEndValue && HideUsingOpacity)
                        {
                            element.Opacity = value < EndValue ? 1 : 0;
                        }
                        else if (HideWhenAtEndValue)
                        {
                            element.IsVisible = value < EndValue;
                        }
                    });
            }

            return Convert(0);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        private double Convert(double value) =>
            Converter?.Convert(value, typeof(double), null, CultureInfo.CurrentCulture) is double converted ? converted : value;
    }
}
