using System;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Modules.Profile.DataModel;

namespace Renvinia.Quality2Go.Modules.Profile
{
    public interface IPrivateNotesManager
    {
        /// <summary>Emits a document's notes now and again after each change or finished sync.</summary>
        IObservable<PrivateNotesRoot> ConnectPrivateNotes(string docid);

        Task UpdatePrivateNote(PrivateNote privateNote);
    }
}
