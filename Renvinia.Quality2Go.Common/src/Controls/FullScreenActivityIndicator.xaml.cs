/*
 * Content view whose only property of its own is a bindable overlay opacity.
 */
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
	public partial class FullScreenActivityIndicator : ContentView
	{
		/// <summary>
		/// Defaults to 0.5 and binds one-way.
		/// </summary>
		public static readonly BindableProperty OverlayOpacityProperty = BindableProperty.Create(
			nameof(OverlayOpacity),
			typeof(double),
			typeof(FullScreenActivityIndicator),
			0.5d,
			BindingMode.OneWay);

		public FullScreenActivityIndicator()
		{
			InitializeComponent();
		}

		public double OverlayOpacity
		{
			get => (double) GetValue(OverlayOpacityProperty);

			set => SetValue(OverlayOpacityProperty, value);
		}
	}
}
