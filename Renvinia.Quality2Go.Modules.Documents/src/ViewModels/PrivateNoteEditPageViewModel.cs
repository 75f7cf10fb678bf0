/*
 * Edits one private note that arrives as the "Section" navigation parameter. Save and delete both
 * build a PrivateNote from the section's document id, section id and title, hand it to the notes
 * manager, then navigate back. GoBack leaves without saving and first reverts the section's text.
 */
using System;
using System.Windows.Input;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Modules.Profile;
using Renvinia.Quality2Go.Modules.Profile.DataModel;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class PrivateNoteEditPageViewModel : ViewModelBase, IInitialize
  {
    private readonly IPrivateNotesManager _privateNotesManager;
    private SectionNote _section;

    public ICommand DeleteNote { get; }
    public ICommand GoBack { get; }
    public ICommand SaveNote { get; }

    public SectionNote Section
    {
      get => _section;
      set => this.RaiseAndSetIfChanged(ref _section, value);
    }

    public PrivateNoteEditPageViewModel(INavigationService navigationService, ILogger logger, IPrivateNotesManager privateNotesManager)
            : base(navigationService, logger)
    {
      _privateNotesManager = privateNotesManager ?? throw new ArgumentNullException(nameof(privateNotesManager));

      // Actions
      GoBack = ReactiveCommand.CreateFromTask(() =>
      {
        // Discards text edited on Section since the page opened, so leaving without saving does
        // not keep the changes on that object.
        Section.RevertToOriginialText();
        return NavigationService.GoBackAsync();
      });

      SaveNote = ReactiveCommand.Create(() => UpdateNote());

      DeleteNote = ReactiveCommand.Create(() => UpdateNote(true));
    }

    public void Initialize(INavigationParameters parameters)
    {
      Section = parameters.GetValue<SectionNote>("Section");
    }

    private void UpdateNote(bool deleteNote = false)
    {
      // Without a section there are no ids to key the note, so nothing is stored and the page
      // stays open.
      if (Section == null)
      {
        return;
      }

      // A delete is sent as an update whose text is empty.
      var text = "";
      if (!deleteNote)
      {
        // Newlines are stored as <br>, e.g. "a\nb" is saved as "a<br>b". Null text is saved as
        // empty.
        text = (Section.Text ?? "").Replace("\n", "<br>");
      }
      var privateNote = new PrivateNote(Section.DocumentId, Section.SectionId, Section.Title, text, "", false);
      _privateNotesManager.UpdatePrivateNote(privateNote);

      // Go back to the list.
      NavigationService.GoBackAsync();
    }
  }
}
