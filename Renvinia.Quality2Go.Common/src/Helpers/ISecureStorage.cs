/*
 * String key-value storage with asynchronous get and set and synchronous removal.
 */
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Common.Helpers
{
	public interface ISecureStorage
	{
		Task<string> GetAsync(string key);

		void Remove(string key);

		void RemoveAll();

		Task SetAsync(string key, string value);
	}
}
