/*
 * Carries a list view's scroll position as horizontal and vertical offsets to scroll event
 * handlers.
 */
namespace Renvinia.Quality2Go.Modules.Documents.Controls
{
    using System;

    public class ListViewScrolledEventArgs : EventArgs
    {
        public double HorizontalOffset { get; set; }

        public double VerticalOffset { get; set; }

        /// <summary>
        /// Both offsets are stored as given, with no range check, and the public setters allow
        /// later changes.
        /// </summary>
        public ListViewScrolledEventArgs(double horizontalOffset, double verticalOffset)
        {
            HorizontalOffset = horizontalOffset;
            VerticalOffset = verticalOffset;
        }
    }
}
