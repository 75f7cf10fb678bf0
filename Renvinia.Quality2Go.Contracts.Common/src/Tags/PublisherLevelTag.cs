/*
 * Tag that carries a publisher level alongside the display value, order, colours and font styles
 * held by TagBase.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Tags
{
    using System.Collections.Generic;

    using Xamarin.Forms;

    public class PublisherLevelTag : TagBase
    {
        public PublisherLevelTag(string displayValue, int order, Color textColor, Color backgroundColor, IReadOnlyCollection<FontStyle> fontStyles, PublisherLevel level) : base(displayValue, order, textColor, backgroundColor, fontStyles) => Level = level;

        public PublisherLevel Level { get; }
    }
}
