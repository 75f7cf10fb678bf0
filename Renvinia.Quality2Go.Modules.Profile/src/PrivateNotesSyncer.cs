/*
 * Keeps private notes stored on the device in step with the server. When the sync coordinator asks
 * for a sync, a logged-out user has every local note deleted. A verified user has each unsynced
 * local note uploaded, then the server's list downloaded and merged into the local files, and
 * finally any synced local notes missing from the server removed. An environment switch also
 * clears all local notes. All disk access goes through one PrivateNotesHandler, and Disposables
 * owns the HTTP client and both subscriptions, so Dispose tears down everything the constructor
 * and StartAsync set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Modules.Profile.DataModel;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>
    /// Registered as a singleton and started by ProfileModule, so the same instance handles both
    /// environment switches and sync requests.
    /// </summary>
    internal class PrivateNotesSyncer : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly IUrlProvider _urlProvider;
        private readonly PrivateNotesHandler _privateNotesHandler;
        public virtual TimeSpan UpdateDelay { get; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Holds the environment-switch subscription, the sync subscription and the HTTP client;
        /// disposing it ends all three.
        /// </summary>
        protected System.Reactive.Disposables.CompositeDisposable Disposables { get; } = new System.Reactive.Disposables.CompositeDisposable();

        public PrivateNotesSyncer(ILogger logger,
            IEnvironmentManager environmentManager, ILoginService loginService,
            IUrlProvider urlProvider,
            ISyncCoordinator syncCoordinator,
            string? pathTemp = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            if (environmentManager == null)
            {
                throw new ArgumentNullException(nameof(environmentManager));
            }

            // Subscribed here rather than in StartAsync, so environment switches are handled from
            // construction on, and HandleSwitchEnvironmentAsync runs for each switch.
            environmentManager.ConnectSwitchingEnvironment()
                .DoAsync(HandleSwitchEnvironmentAsync)
                .Subscribe()
                .DisposeWith(Disposables);

            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            // Every upload and download in this class goes through the message handler supplied by
            // the login service.
            _httpClient = new HttpClient(loginService.WrapHttpMessageHandler()).DisposeWith(Disposables);

            _privateNotesHandler = new PrivateNotesHandler(_logger, pathTemp);
        }

        public virtual void Dispose()
        {
            Disposables.Dispose();
        }

        /// <summary>
        /// Only wires up the sync subscription and returns at once; the work runs later, each time
        /// the coordinator emits a request, until Dispose.
        /// </summary>
        public Task StartAsync()
        {
            // Respond to sync request
            _syncCoordinator.ConnectPerformSync()
                .SelectAndSwitch(s => s.WhenShouldStart())
                .DoAsync(async progressReporter =>
                {
                    // The finally block completes the reporter on every path: a throw from the
                    // sync, and a login status that is neither None nor Verified, in which case
                    // nothing else is done.
                    try
                    {
                        if (_loginService.LoginStatus == LoginStatus.None)
                        {
                            _logger.Information("Clearing private notes due to not being logged in...");
                            // When logged out, local notes are removed without contacting the
                            // server, so notes not yet uploaded are dropped rather than sent.
                            _privateNotesHandler.DeleteAllPrivateNotes();
                            _logger.Information("Cleared private notes due to not being logged in.");
                        }
                        else if (_loginService.LoginStatus == LoginStatus.Verified)
                        {
                            await SyncPrivateNotesAsync(progressReporter).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        progressReporter.OnCompleted();
                    }
                })
                .Subscribe()
                .DisposeWith(Disposables);

            return Task.CompletedTask;
        }

        /// <summary>
        /// ReportHandlerCompleted sits in finally, so the switch is told this handler is done even
        /// if deletion throws.
        /// </summary>
        private async Task HandleSwitchEnvironmentAsync(IEnvironmentSwitching environmentSwitching)
        {
            try
            {
                _logger.Information("Clearing private notes due to environment switch...");
                _privateNotesHandler.DeleteAllPrivateNotes();
                _logger.Information("Cleared private notes due to environment switch.");
            }
            finally
            {
                environmentSwitching.ReportHandlerCompleted();
            }
        }
        
        /// <summary>
        /// Uploads one note as the query parameters of a GET with action=save and retries the whole
        /// request on any failure. retries runs from 0 to 5, so there are up to six attempts with
        /// no pause between them. After the last one the exception is logged and the method returns
        /// without throwing.
        /// </summary>
        public async Task SyncPrivateNoteToServer(PrivateNote privateNote)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    _logger.Debug("Uploading private note to server: " + privateNote.DocumentId + "#" + privateNote.SectionId);
                    var url = await _urlProvider.GetAsync(BaseEndpoint.Favorite, "PrivateNotesPost",
                        ("action", "save"),
                        ("docid", privateNote.DocumentId),
                        ("sectionid", privateNote.SectionId),
                        ("sectionname", privateNote.SectionName),
                        ("text", privateNote.Text)).ConfigureAwait(false);
                    using (var responseMessage = await _httpClient.GetAsync(url).ConfigureAwait(false))
                    {
                        responseMessage.EnsureSuccessStatusCode();

                        // The template's values only supply property names and types for
                        // DeserializeAnonymousType; the parsed values come from the response body.
                        var responseTemplate = new
                        {
                            success = true,
                            msg = "error"
                        };
                        var response = JsonConvert.DeserializeAnonymousType(await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false), responseTemplate);

                        // A failure reported by the server becomes an exception, so it takes the
                        // same retry path as a network or HTTP status error.
                        if (!response.success)
                        {
                            throw new Exception(response.msg);
                        }
                        
                        // If the note text is empty, then the note is deleted on the server and we should delete the local note as well.
                        if (privateNote.Text == "")
                        {
                            _privateNotesHandler.DeletePrivateNote(privateNote);
                            break;
                        }
                        
                        // Saved with the flag true, which the download path also uses for the
                        // server notes it marks as synced.
                        _privateNotesHandler.SavePrivateNote(privateNote, true);
                        break;
                    }
                }
                catch (Exception e) when(retries < 5)
                {
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Exception occurred while uploading private note to the server: " + e.Message);
                    break;
                }
                
                // Reached only after a swallowed exception, since every successful attempt breaks
                // out of the loop first.
                retries++;
            }
        }
        
        /// <summary>
        /// Runs a full sync in three phases and reports progress along the way: 0.25 after upload,
        /// 0.5 once the download is accepted, 0.75 after parsing, and success at the end. The using
        /// block disposes the reporter on every return path.
        /// </summary>
        private async Task SyncPrivateNotesAsync(ISyncProgressReporter progressReporter)
        {
            // ReSharper disable once UseAwaitUsing
            using (progressReporter)
            {
                // Notes are saved in individual files per document
                DirectoryInfo di = new DirectoryInfo(_privateNotesHandler.GetPrivateNotesFolder());

                if (di.Exists)
                {
                    foreach (FileInfo fileInfo in di.GetFiles())
                    {
                        // The document id is the file name up to its first dot, so a file named
                        // A.B.C gives id A; a name with no dot makes IndexOf return -1 and
                        // Substring throw.
                        string docid = fileInfo.Name.Substring(0, fileInfo.Name.IndexOf("."));
                        PrivateNotesRoot privateNotes = _privateNotesHandler.LoadPrivateNotes(docid);
                        // First send note on device to the server to make sure they are saved
                        foreach (PrivateNote privateNote in privateNotes.Data!)
                        {
                            // Only unsynced notes are uploaded. A note whose upload still fails
                            // after retries stays unsynced, so the merge and cleanup below leave
                            // it alone.
                            if (privateNote.Synced == false)
                            {
                                await SyncPrivateNoteToServer(privateNote);
                            }
                        }
                    }
                }
                progressReporter.OnProgress(0.25, "Private notes uploaded");

                // Same retry scheme as the upload: up to six download attempts, with the last
                // failure reported as an Unknown failure instead of thrown.
                int retries = 0;
                while (true)
                {
                    try
                    {
                        var url = await _urlProvider.GetAsync(BaseEndpoint.Favorite,
                            "PrivateNotesPost", ("action", "user")).ConfigureAwait(false);
                        using (var responseMessage = await _httpClient.GetAsync(url).ConfigureAwait(false))
                        {
                            responseMessage.EnsureSuccessStatusCode();    
                            // Reported as soon as the status code is accepted, before the body is
                            // read, so a retried attempt can report 0.5 again.
                            progressReporter.OnProgress(0.5, "Private notes downloaded");
                            
                            // Hent aktuelle data fra serveren
                            string responseText = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                            List<PrivateNote>? privateNotes =
                                JsonConvert.DeserializeObject<PrivateNotesRoot>(responseText)?.Data;
                            // A body that parses to null, or whose Data is null, ends the sync
                            // without touching local notes and without a success or failure
                            // report. This path is not retried.
                            if (privateNotes == null)
                            {
                                _logger.Warning("JSON loaded from server parsed as null. JSON: {json}", responseText);
                                return;
                            }

                            _logger.Information("{Count} private notes loaded from the server", privateNotes.Count);
                            progressReporter.OnProgress(0.75, "Private notes parsed");
                            
                            // Gem til disk
                            _logger.Debug("Saving private notes to disc");
                            // Collects the notes that are still unsynced after the upload phase;
                            // their local copies take priority over the server's.
                            List<PrivateNote> unsyncedNotes = new List<PrivateNote>();
                            if (di.Exists)
                            {
                                foreach (FileInfo localFile in di.GetFiles())
                                {
                                    string localDocId = localFile.Name.Substring(0, localFile.Name.IndexOf("."));
                                    foreach (PrivateNote localNote in _privateNotesHandler.LoadPrivateNotes(localDocId).Data!)
                                    {
                                        if (localNote.Synced == false)
                                        {
                                            unsyncedNotes.Add(localNote);
                                        }
                                    }
                                }
                            }
                            foreach (PrivateNote privateNote in privateNotes)
                            {
                                // Server notes overwrite synced local copies of the same note and
                                // are marked as synced; unsynced local copies are kept.
                                if (unsyncedNotes.Exists(n => n.DocumentId == privateNote.DocumentId && n.SectionId == privateNote.SectionId))
                                {
                                    continue;
                                }
                                _privateNotesHandler.SavePrivateNote(privateNote, true);
                            }
                            
                            // Slet forældet locale noter på disken. For hvert dokument skal vi fjerne synkroniserede noter der ikke findes på serveren
                            _logger.Debug("Deleting private notes from disc");
                            if (di.Exists)
                            {
                                // Re-reads the folder after saving, so files just written for
                                // server notes are included. Only notes flagged synced are
                                // candidates, and each one is checked against the whole server
                                // list by document and section id.
                                foreach (FileInfo fileInfo in di.GetFiles())
                                {
                                    string docid = fileInfo.Name.Substring(0, fileInfo.Name.IndexOf("."));
                                    PrivateNotesRoot privateNotes2 = _privateNotesHandler.LoadPrivateNotes(docid);
                                    foreach (PrivateNote note2 in privateNotes2.Data!)
                                    {
                                        if (note2.Synced)
                                        {
                                            bool found = false;
                                            foreach (PrivateNote serverNote in privateNotes)
                                            {
                                                if (note2.DocumentId == serverNote.DocumentId && note2.SectionId == serverNote.SectionId)
                                                {
                                                    // Note is found on the server, don't delete
                                                    found = true;
                                                    break;
                                                }
                                            }

                                            if (found == false)
                                            {
                                                // Removes a synced local note that the server no
                                                // longer returns.
                                                _privateNotesHandler.DeletePrivateNote(note2);
                                            }
                                        }
                                    }
                                }
                            }

                            // Success is reported only after upload, merge and cleanup have all
                            // finished.
                            progressReporter.OnSuccess("Private notes updated");
                            return;
                        }
                    }
                    catch (Exception e) when (retries < 5)
                    {
                    }
                    catch (Exception e)
                    {
                        _logger.Warning(e, "Exception occurred loading private notes from the server: " + e.Message);
                        // The final failure goes to the reporter instead of being thrown, so the
                        // StartAsync handler sees a normal return.
                        progressReporter.OnNext(ProgressInfo.Failure(FailureReason.Unknown, "Unable to sync private notes"));
                        return;
                    }

                    retries++;
                }
            }
        }
    }
}
