/*
 * Drives a page where the user approves, rejects or signs a document's task. Initialize takes
 * DocumentId and ActionType from the navigation parameters. DocumentId is resolved to Document
 * through the document provider, and Document is resolved to TaskModel through the task manager.
 * TaskModel and ActionType together then produce the title, subtitle, button text and whether the
 * comment field shows. ActionCommand runs UpdateTaskStatus, which applies the action to the task,
 * awaits OnTaskCompleted and then calls OnCloseAfterCompletion, in that order.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class TaskActionPageViewModel : ViewModelBase, IInitialize
  {
    private readonly ObservableAsPropertyHelper<string> _actionButtonText;
    private readonly ObservableAsPropertyHelper<IDocument> _document;
    private readonly ObservableAsPropertyHelper<string> _documentTitle;
    private readonly ObservableAsPropertyHelper<bool> _showCommentField;
    private readonly ObservableAsPropertyHelper<string> _subTitleText;
    private readonly ObservableAsPropertyHelper<ITask> _taskModel;
    private readonly ITasksManager _tasksManager;
    private readonly ObservableAsPropertyHelper<string> _titleText;
    private readonly ILocalizer _localizer;
    private TaskActionType _actionType;
    private string _comment;
    private string _documentId;

    public string ActionButtonText => _actionButtonText.Value;

    public IDocument Document => _document.Value;

    public string DocumentTitle => _documentTitle.Value;

    public bool ShowCommentField => _showCommentField.Value;

    public string SubTitleText => _subTitleText.Value;

    public ITask TaskModel => _taskModel.Value;

    public string TitleText => _titleText.Value;

    public ICommand ActionCommand { get; set; }

    public TaskActionType ActionType
    {
      get => _actionType;
      set => this.RaiseAndSetIfChanged(ref _actionType, value);
    }

    public string Comment
    {
      get => _comment;
      set => this.RaiseAndSetIfChanged(ref _comment, value);
    }

    public string DocumentId
    {
      get => _documentId;
      set => this.RaiseAndSetIfChanged(ref _documentId, value);
    }

    public Action OnCloseAfterCompletion { get; set; }

    public Func<Task> OnTaskCompleted { get; set; }

    public TaskActionPageViewModel(INavigationService navigationService, ILogger logger, ITasksManager tasksManager, IDocumentProvider documentProvider, ILocalizer localizer)
     : base(navigationService, logger)
    {
      _tasksManager = tasksManager ?? throw new ArgumentNullException(nameof (tasksManager));
      if (documentProvider == null)
        throw new ArgumentNullException(nameof (documentProvider));
      _localizer = localizer ?? throw new ArgumentNullException(nameof (localizer));
      var actionCommand = ReactiveCommand.CreateFromTask(UpdateTaskStatus);
      // Failures inside UpdateTaskStatus reach ThrownExceptions, and this subscription logs them.
      actionCommand.ThrownExceptions.Subscribe(ex => Logger.Error(ex, "Exception running task action"));
      ActionCommand = actionCommand;
      // Blank ids are dropped, and only DocumentFound results are kept. Document therefore starts
      // as null and keeps its last found value while other results from ConnectToDocument arrive.
      _document = this.WhenAnyValue(x => x.DocumentId).Where(d => !string.IsNullOrWhiteSpace(d)).SelectAndSwitch(d => documentProvider.ConnectToDocument(d, false)).OfType<DocumentFound>().Select(d => d.Document).ToPropertyWithDisposer(this, "Document", (IDocument)null, false);
      // The task is looked up by the loaded document's Id, not by DocumentId directly, so
      // TaskModel stays null until a document has been found.
      _taskModel = this.WhenAnyValue(x => x.Document).Where(d => d != null).SelectAndSwitch(d => tasksManager.ConnectTask(d.Id)).ToPropertyWithDisposer(this, "TaskModel", (ITask)null, false);
      // There is no initial value here, so DocumentTitle stays null until the first document
      // arrives.
      _documentTitle = this.WhenAnyValue(x => x.Document).Where(d => d != null).Select(d => d.Title).ToProperty(this, "DocumentTitle");
      // Task and action type are paired so the three derived properties below recompute when
      // either one changes.
      _showCommentField = this.WhenAnyValue(x => x.TaskModel, x => x.ActionType, (task, actionType) => new
      {
        task = task,
        actionType = actionType
      }).Select(t =>
      {
        ITask task = t.task;
        // The comment box appears only when rejecting an approval task. For example, a Sign
        // action, or a Reject on a non-approval task, gives false. A null task also gives false.
        return task != null && task.Type == TaskType.ApproveDocument && t.actionType == TaskActionType.Reject;
      }).ToProperty(this, "ShowCommentField");
      _titleText = this.WhenAnyValue(x => x.TaskModel, x => x.ActionType, (task, actionType) => new
      {
        task = task,
        actionType = actionType
      }).Select(t =>
      {
        // Approve and Reject titles depend on the task's ApproveCode; for example, Approve with
        // code "O" gives the ApproveDocumentLevel2 text. While TaskModel is null the code is null,
        // so the title is "" until the task loads. The Sign title does not depend on the task.
        switch (t.actionType)
        {
          case TaskActionType.Approve:
            return GetApproveTitle(t.task?.ApproveCode);
          case TaskActionType.Reject:
            return GetRejectTitle(t.task?.ApproveCode);
          case TaskActionType.Sign:
            return localizer["SignForDocument"];
          default:
            return "";
        }
      }).ToProperty(this, "TitleText");
      // The subtitle depends only on ActionType, so it is available before the document or task
      // has loaded.
      _subTitleText = this.WhenAnyValue(x => x.ActionType).Select(t =>
      {
        switch (t)
        {
          case TaskActionType.Approve:
            return localizer["ApproveDocumentConfirm"];
          case TaskActionType.Reject:
            return localizer["RejectDocumentConfirm"];
          case TaskActionType.Sign:
            return localizer["SignForDocumentConfirm"];
          default:
            return "";
        }
      }).ToProperty(this, "SubTitleText");
      _actionButtonText = this.WhenAnyValue(x => x.TaskModel, x => x.ActionType, (task, actionType) => new
      {
        task = task,
        actionType = actionType
      }).Select(t =>
      {
        // Only the Approve button text varies with ApproveCode. Reject and Sign use fixed
        // localized labels.
        switch (t.actionType)
        {
          case TaskActionType.Approve:
            return GetApprovalButtonText(t.task?.ApproveCode);
          case TaskActionType.Reject:
            return localizer["Reject"];
          case TaskActionType.Sign:
            return localizer["Sign"];
          default:
            return "";
        }
      }).ToProperty(this, "ActionButtonText");
    }

    /// <summary>
    /// Setting DocumentId here starts the Document and TaskModel chain built in the constructor.
    /// </summary>
    public void Initialize(INavigationParameters parameters)
    {
      DocumentId = parameters.GetValue<string>("DocumentId");
      ActionType = parameters.GetValue<TaskActionType>("ActionType");
    }

    /// <summary>
    /// The same Comment is passed for all three actions, even though the comment field is shown
    /// only when rejecting an approval task. An ActionType outside the three cases changes nothing
    /// but still runs both callbacks.
    /// </summary>
    public async System.Threading.Tasks.Task UpdateTaskStatus()
    {
      switch (ActionType)
      {
        case TaskActionType.Approve:
          TaskModel.Approve(Document, Comment);
          break;
        case TaskActionType.Reject:
          TaskModel.Reject(Document, Comment);
          break;
        case TaskActionType.Sign:
          TaskModel.Sign(Document, Comment);
          break;
      }
      // The delegate is read once into a local, so the null check and the call use the same value.
      Func<System.Threading.Tasks.Task> taskCompleted = OnTaskCompleted;
      if (taskCompleted != null)
        await taskCompleted().LogErrors(Logger, "Exception running OnTaskCompleted");
      // The close callback runs only after OnTaskCompleted has been awaited.
      OnCloseAfterCompletion?.Invoke();
    }

    /// <summary>
    /// A null or unrecognized code falls to the default branch and yields an empty title rather
    /// than a lookup with a missing key.
    /// </summary>
    private string GetApproveTitle(string approveCode)
    {
      switch (approveCode)
      {
        case "G":
          return _localizer["ApproveDocumentLevel1"];
        case "O":
          return _localizer["ApproveDocumentLevel2"];
        case "I":
          return _localizer["ApproveDocumentLevel3"];
        default:
          return "";
      }
    }

    private string GetRejectTitle(string approveCode)
    {
      switch (approveCode)
      {
        case "G":
          return _localizer["RejectDocumentLevel1"];
        case "O":
          return _localizer["RejectDocumentLevel2"];
        case "I":
          return _localizer["RejectDocumentLevel3"];
        default:
          return "";
      }
    }

    /// <summary>
    /// This uses the same code-to-key mapping as the button text in TaskApprovalOptionViewModel, so
    /// changes should be kept in step.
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
