using System;
using System.IO;
using Newtonsoft.Json;
using Serilog;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Modules.Profile.DataModel;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>
    /// A PrivateNotesHandler which handles the local storage of PrivateNotes
    /// </summary>
    public class PrivateNotesHandler
    {
        private static readonly string _applicationDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        private static readonly object _privateNotesLock = new object();

        private readonly ILogger _logger;
        private readonly string? _pathTemp;

        /// <summary>
        /// Constructor of the PrivateNotesHandler
        /// </summary>
        public PrivateNotesHandler(ILogger logger, string? pathTemp = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _pathTemp = pathTemp;
        }

        /// <summary>
        /// Returns the folder (for all documents) which stores the privatenotes
        /// </summary>
        public string GetPrivateNotesFolder()
        {
            // The "" fallback makes the folder a relative "privatenotes" when no base path is
            // available.
            return Path.Combine(_pathTemp ?? _applicationDataPath ?? "", "privatenotes");
        }

        /// <summary>
        /// Gets the filepath for a privatenote (folder document)
        /// </summary>
        private string GetPrivateNoteFilePath(string docid)
        {
            return Path.Combine(GetPrivateNotesFolder(), docid + ".json");
        }

        /// <summary>
        /// Loads all PrivateNotes stored for a document
        /// </summary>
        public PrivateNotesRoot LoadPrivateNotes(string docid)
        {
            string? privateNotesAsJson = null;

            // A null docid skips the disc and returns an empty root.
            if (docid != null)
            {
                try
                {
                    var filepath = GetPrivateNoteFilePath(docid);

                    if (File.Exists(filepath))
                    {
                        privateNotesAsJson = File.ReadAllText(filepath);
                    }
                }
                catch (Exception ex)
                {
                    // Read failures are logged and passed on to the caller.
                    _logger.Error(ex, "Couldn't read private notes from disc: " + ex.Message);
                    throw;
                }
            }

            if (string.IsNullOrWhiteSpace(privateNotesAsJson))
            {
                return new PrivateNotesRoot();
            }
            else
            {
                // Unlike the read, a failed deserialize is not caught here and reaches the caller.
                return Json.Deserialize<PrivateNotesRoot>(privateNotesAsJson);
            }
        }

        /// <summary>
        /// Deletes all private notes
        /// </summary>
        public void DeleteAllPrivateNotes()
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    var di = new DirectoryInfo(GetPrivateNotesFolder());

                    if (di.Exists)
                    {
                        // Only files directly in the folder are deleted; subfolders and the folder
                        // itself remain.
                        System.IO.FileInfo[] files = di.GetFiles();
                        foreach (FileInfo info in files)
                        {
                            info.Delete();
                        }
                    }

                    _logger.Debug("Deleted all private notes");
                    break;
                }
                catch (Exception) when (retries++ < 10)
                {
                    // Ignore.
                }
            }
        }

        /// <summary>
        /// Deletes a specific private note
        /// </summary>
        public void DeletePrivateNote(PrivateNote privateNote)
        {
            try
            {
                _logger.Debug("Deleting private note (" + privateNote.DocumentId + " - " + privateNote.SectionId + ")");

                // Read, change and write run under the same lock as saves, so a save and a delete
                // for the same document cannot overwrite each other's change.
                lock (_privateNotesLock)
                {
                    var privateNotes = LoadPrivateNotes(privateNote.DocumentId);
                    privateNotes.Data.RemoveWhere(note => note.SectionId == privateNote.SectionId);

                    SavePrivateNotesDocument(privateNote.DocumentId, privateNotes);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Exception occurred while deleting private note: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves a specific privatenote
        /// </summary>
        public void SavePrivateNote(PrivateNote privateNote, bool synced)
        {
            try
            {
                _logger.Debug("Saving private note (synced = " + synced + ")");

                lock (_privateNotesLock)
                {
                    var privateNotes = LoadPrivateNotes(privateNote.DocumentId);
                    // Synced is set on the caller's object before it is compared, so an equal note
                    // already on disc with the same flag means nothing is written.
                    privateNote.Synced = synced;

                    if (!privateNotes.Data.Exists(note => note.Equals(privateNote)))
                    {
                        // Only one note per section is kept: an older note for the section is
                        // replaced.
                        privateNotes.Data.RemoveWhere(note => note.SectionId == privateNote.SectionId);
                        privateNotes.Data.Add(privateNote);
                        SavePrivateNotesDocument(privateNote.DocumentId, privateNotes);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Exception occurred while saving private note: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the privatenote (defined by the docid) locally
        /// </summary>
        private void DeletePrivateNotesDocument(string docid)
        {
            try
            {
                var filepath = GetPrivateNoteFilePath(docid);

                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Couldn't delete private notes from disc: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the privatenotes (defined by the docid) locally
        /// </summary>
        private void SavePrivateNotesDocument(string docid, PrivateNotesRoot privateNotes)
        {
            try
            {
                // A document with no notes left loses its file, so no empty files stay behind.
                if (privateNotes.Data.Count == 0)
                {
                    DeletePrivateNotesDocument(docid);
                }
                else
                {
                    var di = new DirectoryInfo(GetPrivateNotesFolder());

                    // Created on first save because the folder may not exist yet.
                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    var retries = 0;
                    while (true)
                    {
                        try
                        {
                            // Retried right away, with no delay, until five retries have failed;
                            // the sixth failure is logged and dropped.
                            var privateNotesAsJson = Json.Serialize(privateNotes);
                            var filepath = GetPrivateNoteFilePath(docid);
                            File.WriteAllText(filepath, privateNotesAsJson);
                            _logger.Debug("Private note saved to " + filepath);
                            break;
                        }
                        catch (Exception) when (retries < 5)
                        {
                            //When writing the file failed, it's mostly because of timing errors in ms - so retrying it again will help (for 5 times) to write it to disc
                            retries++;
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "An error occurred while saving private notes to local storage");
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Warning(ex, "Exception occurred while saving private notes: " + ex.Message);
            }
        }
    }
}
