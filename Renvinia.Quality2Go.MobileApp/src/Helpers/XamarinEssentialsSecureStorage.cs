/*
 * Passes each secure-storage call straight through to Xamarin.Essentials SecureStorage, with no
 * caching, key mapping or error handling of its own.
 */
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public class XamarinEssentialsSecureStorage : ISecureStorage
    {
        public Task<string?> GetAsync(string key) => global::Xamarin.Essentials.SecureStorage.GetAsync(key);

        public void Remove(string key) => global::Xamarin.Essentials.SecureStorage.Remove(key);

        public void RemoveAll() => global::Xamarin.Essentials.SecureStorage.RemoveAll();

        public Task SetAsync(string key, string value) => global::Xamarin.Essentials.SecureStorage.SetAsync(key, value);
    }
}
