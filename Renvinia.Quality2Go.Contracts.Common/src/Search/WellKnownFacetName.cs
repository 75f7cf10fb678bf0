/*
 * Wraps a non-blank facet name in a readonly struct that converts implicitly to and from string,
 * so named constants and plain strings can be used interchangeably in the term APIs.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public readonly struct WellKnownFacetName
    {
        public WellKnownFacetName(string name)
        {
            // A blank name throws ArgumentNullException. A default(WellKnownFacetName) skips this
            // constructor and has a null Name.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
        }

        public string Name { get; }

        public static implicit operator string(WellKnownFacetName field)
        {
            return field.Name;
        }

        /// <summary>
        /// A blank string throws here, because the conversion goes through the constructor.
        /// </summary>
        public static implicit operator WellKnownFacetName(string name)
        {
            return new WellKnownFacetName(name);
        }
    }

}
