/*
 * Supplies the task list page with two visibility flags and two search filters. UseApproval needs
 * both the UseApproval setup value and the task manager's report of approval tasks.
 * UseReaderReceipt follows only its setup value. Both flags start as false.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class TasksPageViewModel : ViewModelBase
  {
    private readonly ObservableAsPropertyHelper<bool> _useApproval;
    private readonly ObservableAsPropertyHelper<bool> _useReaderReceipt;

    public bool UseApproval => _useApproval.Value;

    public bool UseReaderReceipt => _useReaderReceipt.Value;

    /// <summary>
    /// Both terms require a synced item. ApproveTerm adds the approval-task facet, and SignTerm
    /// adds the receipt-task facet.
    /// </summary>
    public Term ApproveTerm { get; } = Term.And(Term.Match(WellKnownFacetNames.IsSynced, true), Term.Match(WellKnownFacetNames.IsApprovalTask, true));

    public Term SignTerm { get; } = Term.And(Term.Match(WellKnownFacetNames.IsSynced, true), Term.Match(WellKnownFacetNames.IsReceiptTask, true));

    /// <summary>
    /// This is a plain auto-property, so setting it raises no change notification.
    /// </summary>
    public string SearchText { get; set; } = string.Empty;

    public TasksPageViewModel(
      INavigationService navigationService,
      ILogger logger,
      IAppSetupAccessor appSetupAccessor,
      ITasksManager tasksManager)
      : base(navigationService, logger)
    {
      if (appSetupAccessor == null)
        throw new ArgumentNullException(nameof (appSetupAccessor));
      // CombineLatest emits only after both sources have produced a value, so UseApproval stays
      // false until then. After that it is true only while both the setting and the approval-task
      // flag are true.
      _useApproval = appSetupAccessor.ConnectProperty<bool>("UseApproval").CombineLatest(tasksManager.ConnectHasApprovalTasks(), (useApproval, hasApprovalTasks) => useApproval && hasApprovalTasks).ToPropertyWithDisposer(this, "UseApproval", false, false);
      // Unlike UseApproval, this flag does not check whether any receipt tasks exist.
      _useReaderReceipt = appSetupAccessor.ConnectProperty<bool>("UseReaderReceipt").ToPropertyWithDisposer(this, "UseReaderReceipt", false, false);
    }
  }
}
