/*
 * Base for display tags holding text, sort order, text and background colours, and font styles.
 * Only the font styles are checked for null; the other values are stored as given. ToString
 * renders both colours as hex and joins the font styles with a vertical bar, along with the
 * display value and order.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Tags
{
    using System;
    using System.Collections.Generic;

    using Xamarin.Forms;

    public abstract class TagBase : ITag
    {
        protected TagBase(string displayValue, int order, Color textColor, Color backgroundColor, IReadOnlyCollection<FontStyle> fontStyles)
        {
            this.DisplayValue = displayValue;
            this.Order = order;
            this.TextColor = textColor;
            this.BackgroundColor = backgroundColor;
            this.FontStyles = fontStyles ?? throw new ArgumentNullException(nameof(fontStyles));
        }

        public Color BackgroundColor { get; }

        public string DisplayValue { get; }

        public IReadOnlyCollection<FontStyle> FontStyles { get; }

        public int Order { get; }

        public Color TextColor { get; }

        /// <inheritdoc />
        public override string ToString() => new
        {
            this.DisplayValue,
            BackgroundColor = this.BackgroundColor.ToHex(),
            TextColor = this.TextColor.ToHex(),
            FontStyles = string.Join("|", this.FontStyles),
            this.Order,
        }.ToString();
    }
}
