/*
 * Holds the outcome of a DataProviderOperation: a non-null Uri from the insert constructor, with
 * Count left at 0, or a Count from the count constructor, with Uri null.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;

    public class DataProviderResult
    {
        public Int32 Count { get; }
        public Uri Uri { get; }

        public DataProviderResult(Uri uri)
        {
            this.Uri = uri ?? throw new ArgumentException("uri must not be null");
        }

        public DataProviderResult(Int32 count)
        {
            this.Count = count;
            this.Uri = null;
        }

        public override String ToString() => "DataProviderResult(count=" + this.Count + ")";
    }
}
