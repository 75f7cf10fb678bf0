/*
 * Content view with bindable Progress and ProgressColor properties, both one-way, defaulting to 0
 * and to the default Color.
 */
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
	public partial class ProgressBar : ContentView
	{
		public static readonly BindableProperty ProgressColorProperty =
			BindableProperty.Create(
				nameof(ProgressColor),
				typeof(Color),
				typeof(ProgressBar),
				default(Color),
				BindingMode.OneWay);

		/// <summary>
		/// Defaults to 0; no range is enforced here, so any double is stored as given.
		/// </summary>
		public static readonly BindableProperty ProgressProperty =
			BindableProperty.Create(
				nameof(Progress),
				typeof(double),
				typeof(ProgressBar),
				default(double),
				BindingMode.OneWay);

		public ProgressBar()
		{
			InitializeComponent();
		}

		public double Progress
		{
			get => (double) GetValue(ProgressProperty);

			set => SetValue(ProgressProperty, value);
		}

		public Color ProgressColor
		{
			get => (Color) GetValue(ProgressColorProperty);

			set => SetValue(ProgressColorProperty, value);
		}
	}
}
