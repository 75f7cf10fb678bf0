/*
 * Read-only view of an item with a unique id, title, publisher name and id, a list of tags, a
 * favorite flag and a last-modified time.
 */
using System;
using System.Collections.Generic;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface INode
    {
        /// <summary>
        /// A Unique ID 
        /// </summary>
        string Id { get; }

        bool IsFavorite { get; }

        DateTime LastModified { get; }

        string Publisher { get; }
        string PublisherId { get; }

        IReadOnlyList<ITag> Tags { get; }
        string Title { get; }
    }
}
