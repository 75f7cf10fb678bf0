/*
 * Asynchronously builds display tags from a sequence of untyped tag identifiers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface ITagProvider
    {
        Task<IReadOnlyCollection<ITag>> CreateAsync(IEnumerable<object> tagIdentifiers);
    }
}
