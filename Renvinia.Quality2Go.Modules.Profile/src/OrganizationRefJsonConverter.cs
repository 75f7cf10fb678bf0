/*
 * Converts an OrganizationRef to and from a plain JSON array of its level strings; for example,
 * levels A and B are written as ["A","B"] and read back into a new OrganizationRef.
 */
using System;
using System.Linq;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;

namespace Renvinia.Quality2Go.Modules.Profile
{
	internal class OrganizationRefJsonConverter : JsonConverter<OrganizationRef>
	{
		/// <summary>
		/// A single shared instance is passed to the Json helper for both reading and writing.
		/// </summary>
		public static readonly OrganizationRefJsonConverter Instance = new OrganizationRefJsonConverter();

		/// <inheritdoc />
		public override OrganizationRef ReadJson(JsonReader reader, Type objectType, OrganizationRef existingValue,
			bool hasExistingValue,
			JsonSerializer serializer)
		{
			var levels = serializer.Deserialize<string[]>(reader);
			return new OrganizationRef(levels);
		}

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, OrganizationRef value, JsonSerializer serializer)
		{
			var levels = value.Levels.ToArray();
			serializer.Serialize(writer, levels);
		}
	}
}
