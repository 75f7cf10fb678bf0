using System.Collections.Generic;

namespace Renvinia.Quality2Go.Modules.Profile.DataModel
{
    /// <summary>The private notes of one document (a local file) or of a user (the server's list).</summary>
    public class PrivateNotesRoot
    {
        public List<PrivateNote> Data { get; set; } = new List<PrivateNote>();

        public bool HasAny => Data?.Count > 0;
    }
}
