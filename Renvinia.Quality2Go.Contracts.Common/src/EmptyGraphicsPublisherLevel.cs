namespace Renvinia.Quality2Go.Contracts.Common
{
    /// <summary>
    /// Null object for a missing publisher level: level None and the highest Order so it sorts
    /// last.
    /// </summary>
    public class EmptyGraphicsPublisherLevel : IGraphicsPublisherLevel
    {
        public string Abbreviation { get; } = "";

        public string ColorCodeTag { get; } = "";

        public Tags.PublisherLevel Level { get; } = Tags.PublisherLevel.None;

        public int Order { get; } = int.MaxValue;

        public static readonly IGraphicsPublisherLevel Instance = new EmptyGraphicsPublisherLevel();
    }
}
