/*
 * Sizes quickguide tiles to the width of the view that raises the size-changed event. On each
 * resize the handler derives the item width, then the item height and icon height from it, and
 * stores each in a one-way bindable property that the page's markup can bind to. Setters run
 * through SafeDo, so a failing SetValue is logged as a warning rather than thrown.
 */
using System;
using System.Runtime.CompilerServices;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using PropertyChanged;
using Serilog;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
	[DoNotNotify]
	public partial class QuickguidesPage : PageBase<QuickguidesPageViewModel>
	{

		public const double IconHeightFactor = 0.5;

		public const double ItemHeightFactor = 1d;

		public const double ItemPadding = 5d;

		/// <summary>
		/// Tablets get six columns and other idioms three, fixed once when the type initializes.
		/// </summary>
		public static readonly int Columns = Device.Idiom == TargetIdiom.Tablet ? 6 : 3;

		public static readonly BindableProperty IconHeightProperty
			= BindableProperty.Create("IconHeight", typeof(double), typeof(QuickguidesPage), 0d, BindingMode.OneWay);

		public static readonly BindableProperty ItemHeightProperty
			= BindableProperty.Create("ItemHeight", typeof(double), typeof(QuickguidesPage), 0d, BindingMode.OneWay);

		public static readonly BindableProperty ItemWidthProperty
			= BindableProperty.Create("ItemWidth", typeof(double), typeof(QuickguidesPage), 0d, BindingMode.OneWay);

		private readonly ILogger _logger;

		public double IconHeight
		{
			get => (double)GetValue(IconHeightProperty);
			private set => SafeDo(() => SetValue(IconHeightProperty, value));
		}

		public double ItemHeight
		{
			get => (double)GetValue(ItemHeightProperty);
			private set => SafeDo(() => SetValue(ItemHeightProperty, value));
		}

		public double ItemWidth
		{
			get => (double)GetValue(ItemWidthProperty);
			private set => SafeDo(() => SetValue(ItemWidthProperty, value));
		}

		public QuickguidesPage(ILogger logger)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));

			InitializeComponent();
		}

		private void CategoriesView_OnSizeChanged(object sender, EventArgs e)
		{
			var items = sender as VisualElement;
			if (items == null)
			{
				return;
			}

			// Reserves two padding units per column plus two more, then divides and floors: width
			// 400 with 3 columns gives (400 - 8*5)/3 = 120, so item height 120 and icon height 60.
			ItemWidth = Math.Floor((items.Width - (2 + (Columns * 2)) * ItemPadding) / Columns);
			ItemHeight = ItemWidth * ItemHeightFactor;
			IconHeight = ItemHeight * IconHeightFactor;
		}

		private void SafeDo(Action action, [CallerMemberName]string callerMemberName = null)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				// CallerMemberName fills in the property whose setter failed, such as ItemWidth.
				_logger.Warning(ex, "Exception executing action for {Caller}: {Message}", callerMemberName, ex.Message);
			}
		}

	}

}
