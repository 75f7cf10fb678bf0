/*
 * Flags for result kinds; All is Document | Collection, 0b01 | 0b10 = 0b11.
 */
using System;

namespace Renvinia.Quality2Go.Contracts.Common.Search
{
    [Flags]
    public enum ResultType
    {
        All = 0b_0000_0011,
        Document = 0b_0000_0001,
        Collection = 0b_0000_0010
    }
}
