using System;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class EnumExtensions
    {
        /// <summary>
        /// True when the value is one of the enum's declared members.
        /// </summary>
        public static bool IsValueDefined<T>(this T value) where T : struct, Enum => Enum.IsDefined(typeof(T), value);
    }
}
