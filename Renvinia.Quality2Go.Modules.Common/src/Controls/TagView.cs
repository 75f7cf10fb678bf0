/*
 * Shows one tag as a label inside a frame, restyled from the ITag set as binding context. Colours,
 * text, font style and underline come from the tag, and the padding and corner shape depend on
 * whether the background is filled.
 */
namespace Renvinia.Quality2Go.Modules.Common.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Renvinia.Quality2Go.Contracts.Common;
    using Xamarin.Forms;
    using Color = Xamarin.Forms.Color;

    public class TagView : Frame
    {
        /// <summary>
        /// The label's font size as set in the constructor (10 on Android, 8 elsewhere), used as
        /// the base for the iOS italic size.
        /// </summary>
        private readonly double _initialFontSize;
        private readonly Label _label;

        public TagView()
        {
            HasShadow = false;
            Padding = new Thickness(7, 1, 7, 3);
            VerticalOptions = LayoutOptions.Start;
            HeightRequest = 15;
            // Half of the 15 height request, so filled tags get fully rounded ends.
            CornerRadius = 7.5f;
            BorderColor = Color.Transparent;
            IsClippedToBounds = false;

            Content = _label = new Label
            {
                VerticalTextAlignment = Device.RuntimePlatform == Device.Android ? TextAlignment.Start : TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.RuntimePlatform == Device.Android ? 10: 8,
                Margin = Device.RuntimePlatform == Device.Android ? new Thickness(0, 0, 0, -20) : new Thickness(0)
            };

            _initialFontSize = _label.FontSize;
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Any other context leaves the view showing whatever the previous tag set.
            if (!(BindingContext is ITag tag))
            {
                return;
            }

            BackgroundColor = tag.BackgroundColor;
            _label.Text = tag.DisplayValue;
            _label.TextColor = tag.TextColor;
            // The label's initial attributes (bold) are passed in. Italic replaces them, and bold is then
            // added on top.
            _label.FontAttributes = GetFontAttributes(FontAttributes.Bold, tag.FontStyles);
            _label.TextDecorations = tag.FontStyles.Contains(FontStyle.Underline) ? TextDecorations.Underline : TextDecorations.None;

            // iOS only
            if ((Device.RuntimePlatform == Device.iOS) && _label.FontAttributes.HasFlag(FontAttributes.Italic))
            {
                // Looks to be a bug in Xamarin Forms.
                _label.FontSize = _initialFontSize + 2;
            }

            // A transparent or white background gets no side padding and square corners. Other
            // colours get the rounded shape again, which restores anything an earlier tag changed.
            if ((BackgroundColor == Color.Transparent) || (BackgroundColor == Color.White))
            {
                Padding = Device.RuntimePlatform == Device.Android ? new Thickness(0, -1, 0, 3) : new Thickness(0, 1, 0, 3);
                CornerRadius = 0;
            }
            else
            {
                Padding = Device.RuntimePlatform == Device.Android ? new Thickness(7, 1, 7, 3) : new Thickness(7, 2, 7, 3);
                CornerRadius = 7.5f;
            }
        }

        /// <summary>
        /// Example: styles {Italic} give Italic alone, {Italic, Bold} give Italic|Bold, and an
        /// empty collection returns the Bold passed in unchanged.
        /// </summary>
        private static FontAttributes GetFontAttributes(FontAttributes fontAttributes, IReadOnlyCollection<FontStyle> tagFontStyles)
        {
            if (tagFontStyles.Contains(FontStyle.Italic))
            {
                fontAttributes = FontAttributes.Italic;
            }

            if (tagFontStyles.Contains(FontStyle.Bold))
            {
                fontAttributes |= FontAttributes.Bold;
            }

            return fontAttributes;
        }
    }
}
