/*
 * Styling for one publisher level: its abbreviation, colour code tag, the level itself and a sort
 * order.
 */
using Renvinia.Quality2Go.Contracts.Common.Tags;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IGraphicsPublisherLevel
    {
        string Abbreviation { get; }
        string ColorCodeTag { get; }
        PublisherLevel Level { get; }
        int Order { get; }
    }
}
