/*
 * Asynchronously builds a Uri from a base endpoint, an optional path that may be null, and any
 * number of key-value query-string pairs.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Renvinia.Quality2Go.Contracts.Common
{
    public interface IUrlProvider
    {
        Task<Uri> GetAsync(BaseEndpoint baseEndpoint, [CanBeNull] string path = null,
            params (string key, object value)[] queryString);
    }
}
