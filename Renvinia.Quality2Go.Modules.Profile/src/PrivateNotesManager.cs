/*
 * Serves a document's private notes from local storage and pushes a freshly loaded copy whenever
 * they may have changed. Reads go straight to PrivateNotesHandler, which loads the document's JSON
 * file. UpdatePrivateNote saves locally, sends the note to the server and then signals
 * _noteUpdated. ConnectPrivateNotes re-reads on that signal and after each completed sync.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Serilog;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Modules.Profile.DataModel;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>
    /// The PrivateNotesManager which is responsible for the private notes
    /// </summary>
    internal class PrivateNotesManager : IPrivateNotesManager
    {
        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly PrivateNotesHandler _privateNotesHandler;
        private readonly PrivateNotesSyncer _privateNotesSyncer;
        /// <summary>
        /// Signals local edits to every ConnectPrivateNotes subscriber. It carries no data because
        /// each subscriber reloads its own document.
        /// </summary>
        private readonly Subject<Unit> _noteUpdated = new Subject<Unit>();

        /// <summary>
        /// Constructor of the private notes manager
        /// </summary>
        public PrivateNotesManager(
            ILogger logger,
            ISyncCoordinator syncCoordinator,
            PrivateNotesSyncer privateNotesSyncer,
            string? pathTemp = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _privateNotesSyncer = privateNotesSyncer ?? throw new ArgumentNullException(nameof(privateNotesSyncer));
            // Built here so its notes folder is pathTemp/privatenotes, or privatenotes under
            // LocalApplicationData when pathTemp is null.
            _privateNotesHandler = new PrivateNotesHandler(_logger, pathTemp);
        }

        /// <summary>
        /// Provides OnNext with an new privatenote if something changed
        /// </summary>
        public IObservable<PrivateNotesRoot> ConnectPrivateNotes(string docid)
        {
            // Emits once on subscription, then after each sync that reaches a completed status
            // once a non-completed status has been seen. For the sequence Completed, Running,
            // Completed, only the last one triggers. Each signal reloads the file, so every
            // emission is a fresh object.
            return Observable.Merge(
                    Observable
                        .Concat(
                            Observable.Return(Unit.Default),
                            _syncCoordinator.ConnectProgressChanged()
                                .SkipWhile(p => p.Status.HasCompleted())
                                .Where(p => p.Status.HasCompleted())
                                .Select(_ => Unit.Default)
                        ),
                    _noteUpdated
                )
                .Select(_ => GetPrivateNotes(docid));
        }

        /// <summary>
        /// Gets the privatenotes (defined by the docid)
        /// </summary>
        public PrivateNotesRoot GetPrivateNotes(string docid)
        {
            return _privateNotesHandler.LoadPrivateNotes(docid);
        }

        /// <summary>
        /// Update an privatenote
        /// </summary>
        public Task UpdatePrivateNote(PrivateNote privateNote)
        {
            // Saves locally as unsynced before the server call, so the note is kept on disc if
            // syncing fails. An exception from the sync faults the returned task and skips the
            // notification.
            return Task.Run(async () =>
            {
                _privateNotesHandler.SavePrivateNote(privateNote, false);
                await _privateNotesSyncer.SyncPrivateNoteToServer(privateNote);
                _noteUpdated.OnNext(Unit.Default);
            });
        }
    }
}
