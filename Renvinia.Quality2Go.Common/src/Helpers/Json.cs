/*
 * Wraps Newtonsoft.Json so that every serialize and deserialize call runs with the Danish culture.
 * The overloads that take converters build their settings through GetSettings and then forward to
 * the overloads that take settings, which call JsonConvert directly.
 */
using System.Linq;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class Json
    {
        public static T Deserialize<T>(string json, params JsonConverter[] converters)
        {
            return Deserialize<T>(json, GetSettings(converters));
        }

        public static T Deserialize<T>(string json, JsonSerializerSettings settings)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        public static string Serialize(object obj, params JsonConverter[] converters)
        {
            return Serialize(obj, GetSettings(converters));
        }

        public static string Serialize(object obj, JsonSerializerSettings settings)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        private static JsonSerializerSettings GetSettings(JsonConverter[] converters)
        {
            // A null or empty converter array reuses the shared _settings object. Otherwise a new
            // settings object is built that carries the Danish culture plus exactly those
            // converters.
            if (converters?.Any() == true)
            {
                return new JsonSerializerSettings
                {
                    Culture = Danish.Instance,
                    Converters = converters
                };
            }
            else
            {
                return _settings;
            }

        }

        /// <summary>
        /// Every call made without converters shares this one instance, so changing it would change
        /// all of those calls.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Culture = Danish.Instance
        };
    }
}
