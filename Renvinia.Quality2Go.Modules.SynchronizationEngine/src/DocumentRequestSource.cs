/*
 * Carries a document id, a database file path and a version string. All three are stored as given,
 * with no validation, and cannot be changed afterwards.
 */
namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    using global::System;

    public class DocumentRequestSource
    {
        public String DbFilePath { get; }
        public String DocumentId { get; }
        public String Version { get; }

        public DocumentRequestSource(String id, String db, String version)
        {
            this.DocumentId = id;
            this.DbFilePath = db;
            this.Version = version;
        }
    }
}
