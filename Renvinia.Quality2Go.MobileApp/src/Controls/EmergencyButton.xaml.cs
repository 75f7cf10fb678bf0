/*
 * Narrows a button horizontally as a collapse fraction grows. The constructor watches
 * CollapsedPercentage and, on each value, moves the image's left margin and the width request
 * linearly from a maximum at 0 to a minimum at 1. The minimums come from bindable properties. The
 * maximum width is the largest Width seen so far, kept in a local captured by the subscription.
 * Width is only read when CollapsedPercentage changes, so a later layout alone does not recompute
 * the width request.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.MobileApp.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmergencyButton : ContentView
    {
        public EmergencyButton()
        {
            InitializeComponent();

            // Largest laid-out width observed. It only grows and serves as the fully expanded
            // width.
            double? maxWidthRequest = null;
            this.WhenAnyValue(vm => vm.CollapsedPercentage)
                .Subscribe(
                    cp =>
                    {
                        // Linear blend: with MaxImageLeftMargin 40, MinImageLeftMargin 10 and cp
                        // 0.25, the left margin is 0.75*30+10 = 32.5. It is set before the Width
                        // check, so the margin follows cp even before layout.
                        ImageMargin = new Thickness(((1 - cp) * (MaxImageLeftMargin - MinImageLeftMargin)) + MinImageLeftMargin, 0, 0, 0);

                        // Width is negative until the view has been laid out, so no maximum is
                        // recorded and the width request is left as it was.
                        if (Width < 0)
                        {
                            return;
                        }

                        if (maxWidthRequest == null || Width > maxWidthRequest)
                        {
                            maxWidthRequest = Width;
                        }

                        // With maximum 300, MinWidthRequest 100 and cp 0.5, this requests
                        // 0.5*200+100 = 200. A cp outside 0..1 is not clamped.
                        WidthRequest = ((1 - cp) * (maxWidthRequest.Value-MinWidthRequest)) + MinWidthRequest;
                    });
        }

        #region CollapsedPercentage

        /// <summary>
        /// A value of 0 gives the widest layout and 1 the minimum. It defaults to 0.
        /// </summary>
        public static readonly BindableProperty CollapsedPercentageProperty =
            BindableProperty.Create(nameof(CollapsedPercentage),
                typeof(double),
                typeof(EmergencyButton),
                default(double),
                BindingMode.TwoWay,
                null);

        public double CollapsedPercentage
        {
            get => (double)GetValue(CollapsedPercentageProperty);
            set => SetValue(CollapsedPercentageProperty, value);
        }

        #endregion

        #region ImageMargin

        /// <summary>
        /// Recomputed from CollapsedPercentage on each change. Only the left side is nonzero.
        /// </summary>
        public static readonly BindableProperty ImageMarginProperty =
            BindableProperty.Create(nameof(ImageMargin),
                typeof(Thickness),
                typeof(EmergencyButton),
                default(Thickness),
                BindingMode.TwoWay,
                null);

        public Thickness ImageMargin
        {
            get => (Thickness)GetValue(ImageMarginProperty);
            set => SetValue(ImageMarginProperty, value);
        }

        #endregion

        #region MaxImageLeftMargin

        /// <summary>
        /// Left margin used when CollapsedPercentage is 0.
        /// </summary>
        public static readonly BindableProperty MaxImageLeftMarginProperty =
            BindableProperty.Create(nameof(MaxImageLeftMargin),
                typeof(double),
                typeof(EmergencyButton),
                default(double),
                BindingMode.TwoWay,
                null);

        public double MaxImageLeftMargin
        {
            get => (double)GetValue(MaxImageLeftMarginProperty);
            set => SetValue(MaxImageLeftMarginProperty, value);
        }

        #endregion

        #region MinImageLeftMargin

        /// <summary>
        /// Left margin used when CollapsedPercentage is 1.
        /// </summary>
        public static readonly BindableProperty MinImageLeftMarginProperty =
            BindableProperty.Create(nameof(MinImageLeftMargin),
                typeof(double),
                typeof(EmergencyButton),
                default(double),
                BindingMode.TwoWay,
                null);

        public double MinImageLeftMargin
        {
            get => (double)GetValue(MinImageLeftMarginProperty);
            set => SetValue(MinImageLeftMarginProperty, value);
        }

        #endregion

        #region MinWidthRequest

        /// <summary>
        /// Width requested at CollapsedPercentage 1. The expanded width has no property and comes
        /// from the measured Width.
        /// </summary>
        public static readonly BindableProperty MinWidthRequestProperty =
            BindableProperty.Create(nameof(MinWidthRequest),
                typeof(double),
                typeof(EmergencyButton),
                default(double),
                BindingMode.TwoWay,
                null);

        public double MinWidthRequest
        {
            get => (double)GetValue(MinWidthRequestProperty);
            set => SetValue(MinWidthRequestProperty, value);
        }

        #endregion
    }
}
