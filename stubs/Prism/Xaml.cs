// Stand-in for Prism.Navigation.Xaml (not served by the package registry): GoBack/NavigateTo commands and their parameters.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prism.Navigation.Xaml
{
    public class Parameter : BindableObject
    {
        public static readonly BindableProperty KeyProperty = BindableProperty.Create(nameof(Key), typeof(string), typeof(Parameter));

        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(Parameter));

        public string Key
        {
            get => (string)GetValue(KeyProperty);
            set => SetValue(KeyProperty, value);
        }

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
    }

    /// <summary>The same as Parameter, for XAML that names the element ParameterExtension.</summary>
    public class ParameterExtension : Parameter
    {
    }

    public class Parameters : List<Parameter>
    {
    }

    /// <summary>A command that navigates from the page holding the element it is set on.</summary>
    public abstract class NavigationExtensionBase : IMarkupExtension<ICommand>, ICommand
    {
        private bool _isNavigating;

        public event EventHandler CanExecuteChanged;

        public bool Animated { get; set; } = true;

        public bool UseModalNavigation { get; set; }

        protected Element TargetElement { get; private set; }

        public ICommand ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetObject;
            TargetElement = target as Element;
            return this;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        public bool CanExecute(object parameter) => !_isNavigating;

        public async void Execute(object parameter)
        {
            if (_isNavigating)
                return;

            SetNavigating(true);
            try
            {
                var result = await NavigateAsync(PageNavigationService.For(TargetElement), ToParameters(parameter));
                if (result?.Exception != null)
                    System.Diagnostics.Debug.WriteLine(result.Exception);
            }
            finally
            {
                SetNavigating(false);
            }
        }

        protected abstract Task<INavigationResult> NavigateAsync(INavigationService navigationService, INavigationParameters parameters);

        private INavigationParameters ToParameters(object parameter)
        {
            switch (parameter)
            {
                case null:
                    return new NavigationParameters();
                case INavigationParameters navigationParameters:
                    return navigationParameters;
                case Parameters parameters:
                    var result = new NavigationParameters();
                    foreach (var item in parameters)
                    {
                        // Bindings without a source read the context of the element the command is set on.
                        if (TargetElement != null)
                            item.BindingContext = TargetElement.BindingContext;
                        result.Add(item.Key, item.Value);
                    }

                    return result;
                default:
                    return new NavigationParameters { { "xamlParam", parameter } };
            }
        }

        private void SetNavigating(bool value)
        {
            _isNavigating = value;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class GoBackExtension : NavigationExtensionBase
    {
        protected override Task<INavigationResult> NavigateAsync(INavigationService navigationService, INavigationParameters parameters) =>
            navigationService.GoBackAsync(parameters, UseModalNavigation ? true : (bool?)null, Animated);
    }

    public class NavigateToExtension : NavigationExtensionBase
    {
        public string Name { get; set; }

        protected override Task<INavigationResult> NavigateAsync(INavigationService navigationService, INavigationParameters parameters) =>
            navigationService.NavigateAsync(Name, parameters, UseModalNavigation ? true : (bool?)null, Animated);
    }
}
