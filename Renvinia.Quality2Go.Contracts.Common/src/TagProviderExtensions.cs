/*
 * Lets callers pass tag identifiers as separate arguments. They are gathered into an array and
 * forwarded to the provider's own CreateAsync after a null check on the provider.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public static class TagProviderExtensions
        {
            public static Task<IReadOnlyCollection<ITag>> CreateAsync(this ITagProvider tagProvider, params object[] tagIdentifiers)
            {
                if (tagProvider == null) throw new ArgumentNullException(nameof(tagProvider));

                return tagProvider.CreateAsync(tagIdentifiers);
            }
        }
}
