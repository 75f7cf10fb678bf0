using System.Collections.Generic;

namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// A Quality2Go defined style with colours and fonts
    /// </summary>
    public interface IGraphicsTemplate
    {
        /// <summary>
        /// Short form of the template name, for places where the full name does not fit.
        /// </summary>
        string Abbreviation { get; }
        /// <summary>
        /// Font styles applied to the tag text; may hold several styles together.
        /// </summary>
        IReadOnlyCollection<FontStyle> AttributeText { get; }
        string ColorCodeTag { get; }
        string ColorCodeText { get; }
        
        string Name { get; }
        /// <summary>
        /// Position of this template when templates are listed or sorted.
        /// </summary>
        int Order { get; }
    }
}
