/*
 * Sizes the tiles of a grid from the current width of a view whenever that view resizes. The
 * size-changed handler works out the item width, then the height from the width, then the icon
 * height from the height. Each value is written to a bindable property, where its binding can
 * carry it outward.
 */
using System;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Prism.Navigation.Xaml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    public partial class EmergenciesPage : PageBase<EmergenciesPageViewModel>
    {
        /// <summary>
        /// Four columns on tablets and two on every other idiom, fixed once when the class loads.
        /// </summary>
        public static readonly int Columns = Device.Idiom == TargetIdiom.Tablet ? 4 : 2;
        /// <summary>
        /// OneWayToSource means values set here flow from the page out to the bound source, not
        /// inward.
        /// </summary>
        public static readonly BindableProperty IconHeightProperty = BindableProperty.Create(propertyName: nameof(IconHeight), returnType: typeof(double), declaringType: typeof(QuickguidesPage), defaultValue: 0.0, defaultBindingMode: BindingMode.OneWayToSource);
        public static readonly BindableProperty ItemHeightProperty = BindableProperty.Create(propertyName: nameof(ItemHeight), returnType: typeof(double), declaringType: typeof(EmergenciesPage), defaultValue: 0.0, defaultBindingMode: BindingMode.OneWayToSource);
        public static readonly BindableProperty ItemWidthProperty = BindableProperty.Create(propertyName: nameof(ItemWidth), returnType: typeof(double), declaringType: typeof(QuickguidesPage), defaultValue: 0.0, defaultBindingMode: BindingMode.OneWayToSource);

        public double IconHeight
        {
            get => (double)GetValue(IconHeightProperty);
            private set => SetValue(IconHeightProperty, value);
        }

        public double ItemHeight
        {
            get => (double)GetValue(ItemHeightProperty);
            set => SetValue(ItemHeightProperty, value);
        }

        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            private set => SetValue(ItemWidthProperty, value);
        }

        public const double IconHeightFactor = 0.50;
        public const double ItemHeightFactor = 1;
        public const double ItemPadding = 5;

        public EmergenciesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs only when the sender is a VisualElement; any other sender leaves all three sizes
        /// unchanged.
        /// </summary>
        void DocumentsView_OnSizeChanged(object sender, EventArgs e)
        {
            if (sender is VisualElement element)
            {
                // The padding count is 2 + 2 per column. With a width of 400 and 2 columns: (400 -
                // 6*5) / 2 = 185.
                ItemWidth = Math.Floor((element.Width - (2 + Columns * 2) * ItemPadding) / Columns);
                ItemHeight = ItemWidth * ItemHeightFactor;

                // Continuing the example, 185 * 0.5 gives an icon height of 92.5.
                IconHeight = ItemHeight * IconHeightFactor;
            }
        }
    }
}
