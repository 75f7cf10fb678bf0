/*
 * Lists every section of a document beside the private note stored for it. It also lists notes
 * whose section id matches none of the document's sections. Setting Document, done by Initialize,
 * drives two streams. The document id is passed to the notes manager's live notes connection. The
 * document's sections are combined with the latest note data through JoinSectionsAndNotes. Both
 * results are exposed as read-only properties that follow changes to the document or its notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Modules.Profile;
using Renvinia.Quality2Go.Modules.Profile.DataModel;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class PrivateNotesPageViewModel : ViewModelBase, IInitialize
  {
    private readonly ObservableAsPropertyHelper<PrivateNotesRoot> _privateNotes;
    private readonly ObservableAsPropertyHelper<IReadOnlyList<SectionNote>> _sections;
    private IDocument _document;

    public ICommand GoBack { get; }

    public PrivateNotesRoot PrivateNotes =>
      _privateNotes.Value;
    public IReadOnlyList<SectionNote> Sections =>
      _sections.Value;

    public IDocument Document
    {
      get => _document;
      set => this.RaiseAndSetIfChanged(ref _document, value);
    }

    public PrivateNotesPageViewModel(INavigationService navigationService, ILogger logger, IPrivateNotesManager privateNotesManager)
            : base(navigationService, logger)
    {
      if (privateNotesManager == null) throw new ArgumentNullException(nameof(privateNotesManager));

      var document = this.WhenAnyValue(x => x.Document);

      // A null Document gives a null id, and that null id is still passed on to
      // ConnectPrivateNotes.
      var privateNotes = document
              .Select(d => d?.Id)
              .SelectAndSwitch(privateNotesManager.ConnectPrivateNotes);

      // Documents without sections are skipped. CombineLatest emits only once both sections and
      // notes have arrived, and then again whenever either one changes.
      _sections = document.Select(d => d?.Sections).Where(s => s != null)
        .CombineLatest(privateNotes.Select(r => r.Data), (s, n) => JoinSectionsAndNotes(Document.Id, s, n))
        .ToPropertyWithDisposer(this, nameof(Sections));

      _privateNotes = privateNotes.ToPropertyWithDisposer(this, nameof(PrivateNotes));

      GoBack = ReactiveCommand.CreateFromTask(() => { return NavigationService.GoBackAsync(); });
    }

    public void Initialize(INavigationParameters parameters)
    {
      Document = parameters.GetValue<IDocument>("Document");
    }

    private IReadOnlyList<SectionNote> JoinSectionsAndNotes(string documentId, IReadOnlyList<ISection> sections, IReadOnlyList<PrivateNote> notes)
    {
      // Needs at most one note per section id, because ToDictionary throws on a duplicate
      // SectionId.
      var notesById = notes.ToDictionary(n => n.SectionId);
      var sectionsWithNotes = sections.Select(section =>
      {
        // Sections without a note still appear, with null text and null modified display.
        var note = notesById.TryGetValue(section.Id, out var value) ? value : null;
        return new SectionNote(documentId, section.Id, section.Name, note?.Text, note?.GetModifiedDisplay());
      });

      // Orphan notes keep their own stored section name, because no section supplies one.
      var orphansNotes = from n in notes
                         where sections.All(s => s.Id != n.SectionId)
                         select new SectionNote(documentId, n.SectionId, n.SectionName, n.Text, n.GetModifiedDisplay());

      // Example: sections A and B with notes for B and C give A with no note, then B with its
      // note, then C as an orphan, in that order.
      return sectionsWithNotes.Concat(orphansNotes).ToList();
    }
  }
}
