using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Common.Helpers
{
    /// <summary>
    /// XAML markup that binds Path on the target's binding context and hands the target the value
    /// that <see cref="SetActualValue"/> works out from it (possibly later, asynchronously).
    /// </summary>
    public abstract class BindableMarkupExtensionBase<TSource, TTarget> : BindableObject, IMarkupExtension<BindingBase>
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            nameof(Value), typeof(TSource), typeof(BindableMarkupExtensionBase<TSource, TTarget>),
            propertyChanged: (bindable, oldValue, newValue) =>
                ((BindableMarkupExtensionBase<TSource, TTarget>)bindable).OnValueChanged((TSource)newValue));

        public static readonly BindableProperty ActualValueProperty = BindableProperty.Create(
            nameof(ActualValue), typeof(TTarget), typeof(BindableMarkupExtensionBase<TSource, TTarget>));

        public string Path { get; set; }

        public TSource Value
        {
            get => (TSource)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public TTarget ActualValue
        {
            get => (TTarget)GetValue(ActualValueProperty);
            protected set => SetValue(ActualValueProperty, value);
        }

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            if (serviceProvider?.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: BindableObject target })
            {
                BindingContext = target.BindingContext;
                target.BindingContextChanged += (sender, e) => BindingContext = target.BindingContext;
            }

            SetBinding(ValueProperty, new Binding(Path ?? "."));
            return new Binding(nameof(ActualValue), source: this);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        protected abstract Task SetActualValue(TSource value);

        private async void OnValueChanged(TSource value) => await SetActualValue(value).ConfigureAwait(true);
    }
}
