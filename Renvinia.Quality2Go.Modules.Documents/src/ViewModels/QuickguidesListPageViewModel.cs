/*
 * Provides the search base terms for a quickguide list in one category. Initialize sets CategoryId
 * and CategoryName from navigation parameters. Each non-blank CategoryId becomes BaseTerm, which
 * matches that quickguide category and excludes approval tasks. OtherResultsBaseTerm only excludes
 * approval tasks and does not depend on the category.
 */
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common.Search;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class QuickguidesListPageViewModel : ViewModelBase, IInitialize
  {
    private readonly ObservableAsPropertyHelper<Term> _baseTerm;

    private string _categoryId;
    private string _categoryName;
    public Term BaseTerm =>
      _baseTerm.Value;
    public string CategoryId
    {
      get => _categoryId;
      set => this.RaiseAndSetIfChanged(ref _categoryId, value);
    }
    public string CategoryName
    {
      get => _categoryName;
      set => this.RaiseAndSetIfChanged(ref _categoryName, value);
    }

    /// <summary>
    /// Fixed when the object is built; it never changes with CategoryId.
    /// </summary>
    public Term OtherResultsBaseTerm { get; } = Term.Match(WellKnownFacetNames.IsApprovalTask, false);

    public QuickguidesListPageViewModel(INavigationService navigationService, ILogger logger)
            : base(navigationService, logger)
    {
      // Blank or whitespace ids are filtered out, so BaseTerm keeps its last value until a real id
      // arrives.
      _baseTerm = this.WhenAnyValue(vm => vm.CategoryId)
        .Where(id => !string.IsNullOrWhiteSpace(id))
        .Select(id => Term.Match(WellKnownFacetNames.QuickguideCategory, id).AndMatch(WellKnownFacetNames.IsApprovalTask, false))
        .ToPropertyWithDisposer(this, nameof(BaseTerm));
    }

    public void Initialize(INavigationParameters parameters)
    {
      CategoryId = parameters.GetValue<string>("CategoryId");
      // CategoryName only feeds the view; it plays no part in building BaseTerm.
      CategoryName = parameters.GetValue<string>("CategoryName");
    }
  }
}
