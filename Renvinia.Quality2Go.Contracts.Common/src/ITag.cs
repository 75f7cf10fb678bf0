using System.Collections.Generic;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// A coloured label shown on a node, such as a publisher level.
    /// </summary>
    public interface ITag
    {
        /// <summary>
        /// Gets the background color of the tag
        /// </summary>
        Color BackgroundColor { get; }

        /// <summary>
        /// Gets the tag to be displayed
        /// </summary>
        string DisplayValue { get; }

        /// <summary>
        /// Gets the style fonts
        /// </summary>
        IReadOnlyCollection<FontStyle> FontStyles { get; }

        /// <summary>
        /// Get the order the tag should be displayed in
        /// for example 'just publisher' 
        /// 0, 1, 2, 3
        /// Both required, regional, publisher
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Gets the color of the tag text
        /// </summary>
        Color TextColor { get; }
    }
}
