/*
 * Describes a graphics category by display name, identifier, icon location and last-modified time.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IGraphicsCategory
    {
        string Name { get; }
        string CategoryId { get; }
        Uri IconUrl { get; }
        DateTime Modified { get; }
    }
}
