// Stand-in for ReactiveUI.XamForms (not served by the package registry): Forms pages and views
// implementing IViewFor<TViewModel>, with ViewModel and BindingContext kept in sync.
using ReactiveUI;
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    internal static class ViewModelSync
    {
        public static BindableProperty Create<TView, TViewModel>()
            where TViewModel : class =>
            BindableProperty.Create("ViewModel", typeof(TViewModel), typeof(TView), null, propertyChanged: (b, o, n) =>
            {
                // A BindingContext of another type is left alone when ViewModel becomes null.
                if (!ReferenceEquals(b.BindingContext, n) && (n != null || b.BindingContext is TViewModel))
                    b.BindingContext = n;
            });
    }

    public class ReactiveContentPage<TViewModel> : ContentPage, IViewFor<TViewModel>
        where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = ViewModelSync.Create<ReactiveContentPage<TViewModel>, TViewModel>();

        static ReactiveContentPage() => ActivationForViewFetcher.EnsureRegistered();

        public ReactiveContentPage() => ActivationForViewFetcher.EnsureRegistered();

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel = BindingContext as TViewModel;
        }
    }

    public class ReactiveTabbedPage<TViewModel> : TabbedPage, IViewFor<TViewModel>
        where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = ViewModelSync.Create<ReactiveTabbedPage<TViewModel>, TViewModel>();

        static ReactiveTabbedPage() => ActivationForViewFetcher.EnsureRegistered();

        public ReactiveTabbedPage() => ActivationForViewFetcher.EnsureRegistered();

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel = BindingContext as TViewModel;
        }
    }
}
