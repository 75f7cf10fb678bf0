namespace Renvinia.Quality2Go.Contracts.Common
{
    using System.Collections.Generic;
    using System.Collections.Immutable;

    /// <summary>
    /// Null object for a missing template: empty strings, no font styles, and Order int.MaxValue so
    /// it sorts after real templates in ascending order.
    /// </summary>
    public class EmptyGraphicsTemplate : IGraphicsTemplate
    {
        public string Abbreviation { get; } = "";

        public IReadOnlyCollection<FontStyle> AttributeText { get; } = ImmutableList<FontStyle>.Empty;

        public string ColorCodeTag { get; } = "";

        public string ColorCodeText { get; } = "";

        public string Name { get; } = "";

        public int Order { get; } = int.MaxValue;

        public static readonly IGraphicsTemplate Instance = new EmptyGraphicsTemplate();
    }
}
