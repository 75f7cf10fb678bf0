/*
 * Builds the data template for one filter item: a pill-shaped chip with its text on the left and a
 * small close image on the right, drawn over one rounded background. Tapping anywhere on the chip
 * runs the item's bound Clear command.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
	public partial class FilterPage : PageBase<FilterPageViewModel>
	{
		/// <summary>
		/// Each read of this property creates a new DataTemplate, and that template calls
		/// LoadDataTemplate once for each item it renders.
		/// </summary>
		internal static DataTemplate FilterItemTemplate => new DataTemplate(LoadDataTemplate);

		private static object LoadDataTemplate()
		{
			var root = new Grid();

			var chip = new Grid
			{
				Margin = new Thickness(0, 0, 10, 0),
				Padding = new Thickness(0),
				ColumnSpacing = 5,
				HeightRequest = 25,
				VerticalOptions = LayoutOptions.Start
			};

			var tap = new TapGestureRecognizer();
			// The path resolves against the item's binding context, and the recognizer sits on the
			// whole chip, so a tap on the text also clears.
			tap.SetBinding(TapGestureRecognizer.CommandProperty, "Clear");
			chip.GestureRecognizers.Add(tap);

			chip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			chip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var background = new BoxView();
			// Spanning both auto-width columns puts the background behind the label and the icon.
			Grid.SetColumnSpan(background, 2);
			background.SetDynamicResource(VisualElement.BackgroundColorProperty, "SecondaryBackgroundColor");
			// 12.5 is half the chip's 25 height request, which rounds both ends fully into a pill.
			background.CornerRadius = 12.5;
			background.VerticalOptions = LayoutOptions.Start;
			chip.Children.Add(background);

			var label = new Label
			{
				Margin = new Thickness(10, 0, 0, 0),
				Padding = new Thickness(0),
				HorizontalOptions = LayoutOptions.Start,
				HorizontalTextAlignment = TextAlignment.Start
			};
			Grid.SetColumn(label, 0);
			label.SetDynamicResource(VisualElement.StyleProperty, "Small");
			label.SetBinding(Label.TextProperty, "Text");
			label.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
			label.VerticalTextAlignment = TextAlignment.Center;
			chip.Children.Add(label);

			var closeIcon = new Image
			{
				Margin = new Thickness(0, 0, 10, 0),
				HeightRequest = 10,
				HorizontalOptions = LayoutOptions.End,
				Source = "x_white",
				WidthRequest = 10
			};
			Grid.SetColumn(closeIcon, 1);
			chip.Children.Add(closeIcon);

			root.Children.Add(chip);
			return root;
		}
	}
}
