/*
 * Describes one insert, update or delete against a DataProvider as an immutable object that is run
 * later. Callers start with NewInsert, NewUpdate or NewDelete, configure the returned Builder with
 * WithValues and/or WithSelection, and call Build, which checks the combination before copying the
 * builder's state into the operation. Apply then runs the operation through the provider inside
 * the caller's SqliteTransaction. Its result is wrapped in a DataProviderResult: a URI for
 * inserts, an affected-row count for updates and deletes. The operation never commits or rolls
 * back the transaction; the caller decides that.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using Microsoft.Data.Sqlite;
    using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

    internal class DataProviderOperation
    {
        /// <summary>
        /// These fields are set once from the Builder in the constructor. Selection and its
        /// arguments stay null unless WithSelection was called, and values stay null unless
        /// WithValues was called.
        /// </summary>
        private readonly String _selection;
        private readonly Object[] _selectionArgs;
        private readonly BuilderType _type;
        private readonly Uri _uri;
        private readonly ContentValues _values;

        private DataProviderOperation(Builder builder)
        {
            this._type = builder.Type;
            this._uri = builder.Uri;
            this._values = builder.Values;
            this._selection = builder.Selection;
            this._selectionArgs = builder.SelectionArgs;
        }

        /// <summary>
        /// The provider call is chosen by operation type, and the transaction is passed through
        /// unchanged so that several operations can share it. A failed insert is reported by
        /// throwing, while update and delete report success as a count that may be zero.
        /// </summary>
        public async Task<DataProviderResult> Apply(DataProvider provider, SqliteTransaction transaction)
        {
            var values = this._values;
            var selectionArgs = this._selectionArgs;

            switch (this._type)
            {
                case BuilderType.Insert:
                    {
                        var uri = await provider.Insert(this._uri, values, transaction).ConfigureAwait(false);
                        // A null URI from the provider means the insert failed, so an exception is
                        // raised instead of returning a result without a URI.
                        if (uri == null)
                        {
                            throw new Exception("insert failed");
                        }
                        return new DataProviderResult(uri);
                    }
                case BuilderType.Delete:
                    {
                        var count = await provider.Delete(this._uri, this._selection, selectionArgs, transaction).ConfigureAwait(false);
                        return new DataProviderResult(count);
                    }
                case BuilderType.Update:
                    {
                        var count = await provider.Update(this._uri, values, this._selection, selectionArgs, transaction).ConfigureAwait(false);
                        return new DataProviderResult(count);
                    }
                // Reached only for a BuilderType value outside the three named members, for
                // example one produced by a cast.
                default:
                    throw new Exception("bad type, " + this._type);
            }
        }

        public override String ToString() => "type: " + this._type + ", mUri: " + this._uri + ", selection: " + this._selection + ", expectedCount: " + ", values: " + this._values;

        public static Builder NewDelete(Uri uri) => new Builder(BuilderType.Delete, uri);

        public static Builder NewInsert(Uri uri) => new Builder(BuilderType.Insert, uri);

        public static Builder NewUpdate(Uri uri) => new Builder(BuilderType.Update, uri);

        public enum BuilderType
        {
            Insert,
            Update,
            Delete,
        }

        /// <summary>
        /// Collects the parts of an operation. Type and Uri are fixed at construction, and the
        /// other properties can only change through the With methods, which reject combinations
        /// that do not fit the type.
        /// </summary>
        public class Builder
        {
            public String Selection { get; private set; }
            public Object[] SelectionArgs { get; private set; }
            public BuilderType Type { get; }
            public Uri Uri { get; }
            public ContentValues Values { get; private set; }

            public Builder(BuilderType type, Uri uri)
            {
                this.Type = type;
                // A null URI is rejected here with ArgumentException, so every built operation and
                // every provider call has a non-null URI.
                this.Uri = uri ?? throw new ArgumentException("uri must not be null");
            }

            public DataProviderOperation Build()
            {
                // An update needs at least one value to write, but an insert with no values, or a
                // null ContentValues, passes this check and goes to the provider as it is.
                if (this.Type == BuilderType.Update && (this.Values == null || this.Values.IsEmpty()))
                {
                    throw new ArgumentException("Empty values");
                }

                return new DataProviderOperation(this);
            }

            public Builder WithSelection(String selection, Object[] selectionArgs)
            {
                // Only updates and deletes can take a selection. On an insert this throws, so the
                // insert never receives a WHERE clause.
                if (this.Type != BuilderType.Update && this.Type != BuilderType.Delete)
                {
                    throw new ArgumentException("only updates, deletes, and asserts can have selections");
                }
                else this.Selection = selection;
                // The arguments are copied to a new array, so changes the caller makes to its
                // array afterwards do not affect the operation. A null argument array stays null.
                this.SelectionArgs = selectionArgs?.ToArray();
                return this;
            }

            /// <summary>
            /// Values build up over calls. The first call creates an empty ContentValues, and each
            /// call merges its entries into it with PutAll. Calling it with {a=1} and then {b=2}
            /// gives an operation with both a and b. Deletes are rejected because they write no
            /// values.
            /// </summary>
            public Builder WithValues(ContentValues values)
            {
                if (this.Type != BuilderType.Insert && this.Type != BuilderType.Update)
                {
                    throw new ArgumentException("only inserts, updates, and asserts can have values");
                }

                if (this.Values == null)
                {
                    this.Values = new ContentValues();
                }
                this.Values.PutAll(values);
                return this;
            }
        }
    }
}
