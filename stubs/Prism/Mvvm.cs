// Stand-in for Prism.Mvvm (not served by the package registry): ViewModelLocator.AutowireViewModel and the view model lookup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Navigation.Xaml")]

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null, propertyChanged: OnAutowireViewModelChanged);

        public static bool? GetAutowireViewModel(BindableObject bindable) => (bool?)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool? value) => bindable.SetValue(AutowireViewModelProperty, value);

        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool?)newValue == true)
                ViewModelLocationProvider.AutoWireViewModelChanged(bindable, (view, viewModel) => ((BindableObject)view).BindingContext = viewModel);
        }
    }

    /// <summary>
    /// Finds a view's view model type: an explicit registration, else ".Views." -> ".ViewModels." plus "ViewModel"
    /// ("Model" after a name ending in "View"), else any type of that name in the view's assembly.
    /// </summary>
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        private static readonly Dictionary<string, Func<object>> Factories = new Dictionary<string, Func<object>>();
        private static Func<object, Type, object> _defaultViewModelFactory = (view, type) => Activator.CreateInstance(type);
        private static Func<Type, Type> _defaultViewTypeToViewModelTypeResolver = ResolveByConvention;

        public static void SetDefaultViewModelFactory(Func<object, Type, object> viewModelFactory) =>
            _defaultViewModelFactory = viewModelFactory ?? throw new ArgumentNullException(nameof(viewModelFactory));

        public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type> resolver) =>
            _defaultViewTypeToViewModelTypeResolver = resolver ?? throw new ArgumentNullException(nameof(resolver));

        public static void Register(string viewTypeName, Type viewModelType)
        {
            lock (Types)
                Types[viewTypeName] = viewModelType;
        }

        public static void Register<TView, TViewModel>() => Register(typeof(TView).ToString(), typeof(TViewModel));

        public static void Register(string viewTypeName, Func<object> factory)
        {
            lock (Types)
                Factories[viewTypeName] = factory;
        }

        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContextCallback)
        {
            var key = view.GetType().ToString();
            Func<object> factory;
            Type viewModelType;
            lock (Types)
            {
                Factories.TryGetValue(key, out factory);
                Types.TryGetValue(key, out viewModelType);
            }

            if (factory == null)
            {
                viewModelType ??= _defaultViewTypeToViewModelTypeResolver(view.GetType());
                if (viewModelType == null)
                    return;
            }

            setDataContextCallback(view, factory != null ? factory() : _defaultViewModelFactory(view, viewModelType));
        }

        private static Type ResolveByConvention(Type viewType)
        {
            if (viewType.FullName == null || viewType.Assembly == typeof(Page).Assembly)
                return null;

            var suffix = viewType.Name.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            var byNamespace = viewType.Assembly.GetType(viewType.FullName.Replace(".Views.", ".ViewModels.") + suffix);
            if (byNamespace != null)
                return byNamespace;

            // Prism's default resolver stops at the namespace lookup above and gives null when
            // that fails. This stub goes on to search every type in the view's assembly for a
            // matching name.
            Type[] types;
            try
            {
                types = viewType.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types.FirstOrDefault(t => t.Name == viewType.Name + suffix && !t.IsAbstract && !t.IsGenericTypeDefinition);
        }
    }
}
