/*
 * Decides which action buttons to show for the task of a document. Whenever DocumentId is set to a
 * non-null value, the task manager is asked for that id's task. Each task it emits sets the three
 * visibility flags, and the approve label for approval tasks.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class TaskApprovalOptionViewModel : ViewModelBase
  {
    private string _documentId;
    private bool _showApprovalButton;
    private bool _showRejectButton;
    private bool _showSignButton;
    private string _approveButtonText;
    private readonly ILocalizer _localizer;

    public string DocumentId
    {
      get => _documentId;
      set => this.RaiseAndSetIfChanged(ref _documentId, value);
    }

    public bool ShowApproveButton
    {
      get => _showApprovalButton;
      set => this.RaiseAndSetIfChanged(ref _showApprovalButton, value);
    }

    public bool ShowRejectButton
    {
      get => _showRejectButton;
      set => this.RaiseAndSetIfChanged(ref _showRejectButton, value);
    }

    public bool ShowSignButton
    {
      get => _showSignButton;
      set => this.RaiseAndSetIfChanged(ref _showSignButton, value);
    }

    public string ApproveButtonText
    {
      get => _approveButtonText;
      set => this.RaiseAndSetIfChanged(ref _approveButtonText, value);
    }

    public TaskApprovalOptionViewModel(INavigationService navigationService, ILogger logger, ITasksManager tasksManager, ILocalizer localizer)
     : base(navigationService, logger)
    {
      if (tasksManager == null)
        throw new ArgumentNullException(nameof (tasksManager));
      _localizer = localizer ?? throw new ArgumentNullException(nameof (localizer));
      // Unlike the action page, the id goes straight to ConnectTask without loading the document
      // first. An empty string still passes the null filter.
      this.WhenAnyValue(vm => vm.DocumentId).Where(v => v != null).SelectAndSwitch(tasksManager.ConnectTask).Subscribe(task =>
      {
        // A null task leaves taskType without a value, so it falls to the hide-all branch below.
        TaskType? taskType = task?.Type;
        if (taskType.HasValue)
        {
          switch (taskType.GetValueOrDefault())
          {
            case TaskType.ApproveDocument:
              // The label is chosen from ApproveCode; for example, "I" gives the ApproveLevel3
              // text. Approval tasks show both approve and reject, because rejecting is the
              // alternative to approving.
              ApproveButtonText = GetApprovalButtonText(task.ApproveCode);
              ShowApproveButton = true;
              ShowRejectButton = true;
              ShowSignButton = false;
              return;
            case TaskType.SignForDocument:
              ShowApproveButton = false;
              ShowRejectButton = false;
              ShowSignButton = true;
              return;
          }
        }
        // A null task or any other task type hides all three buttons. ApproveButtonText keeps
        // whatever value it last had.
        ShowApproveButton = false;
        ShowRejectButton = false;
        ShowSignButton = false;
      });
    }

    /// <summary>
    /// A null or unrecognized approve code gives an empty label, while ShowApproveButton is still
    /// set to true.
    /// </summary>
    private string GetApprovalButtonText(string approveCode)
    {
      switch (approveCode)
      {
        case "G":
          return _localizer["ApproveLevel1"];
        case "O":
          return _localizer["ApproveLevel2"];
        case "I":
          return _localizer["ApproveLevel3"];
        default:
          return "";
      }
    }
  }
}
