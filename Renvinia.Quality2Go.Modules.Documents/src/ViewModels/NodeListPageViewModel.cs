/*
 * Shows the child nodes of one parent together with a loading flag. Once Children holds a non-null
 * collection, each non-blank ParentId switches the live connection to categoryProvider's children
 * for that id, and the changes are bound into Children on the main thread. Initialize must supply
 * the parent id; without it the page throws. The flag turns true when a new id arrives. It turns
 * false on the first change set, or 500 ms after the provider's completion signal, whichever comes
 * first.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
  public class NodeListPageViewModel : ViewModelBase, IInitialize
  {
    private string _parentId;
    private ObservableCollectionExtended<INode> _children;

    public ObservableCollectionExtended<INode> Children
    {
      get => _children;
      set => this.RaiseAndSetIfChanged(ref _children, value);
    }

    public string ParentId
    {
      get => _parentId;
      set => this.RaiseAndSetIfChanged(ref _parentId, value);
    }

    public NodeListPageViewModel(INavigationService navigationService, ILogger logger, ILocalizer localizer, ICategoryProvider categoryProvider)
            : base(navigationService, logger)
    {
      if (localizer == null) throw new ArgumentNullException(nameof(localizer));

      // Several steps below feed this subject, and it is throttled before it reaches
      // ConfigureIsLoading, so quick true/false flips collapse into the last value after 50 ms of
      // quiet.
      var isLoading = new Subject<bool>();
      // Holds the delayed "load finished" timer for the current parent. Assigning a new one
      // disposes the old one, so only the latest parent's timer can clear the flag.
      var firstLoadSubscription = new SerialDisposable();
      var childrenSubscription = new SerialDisposable().DisposeWith(this);

      this.WhenAnyValue(vm => vm.Children)
        .Where(o => o != null)
        .Subscribe(o =>
        {
          // The ParentId pipeline only starts once a collection exists to bind into. Bind applies
          // change sets to that collection in batches of up to 25.
          this
            .WhenAnyValue(vm => vm.ParentId)
            .Log(Logger, "ParentIdchanged")
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Do(_ => isLoading.OnNext(true))
            .SelectAndSwitch(id =>
            {
              var children = categoryProvider.ConnectChildren(id, out var completed);
              // Materialize turns completion or an error into a notification, so the flag still
              // clears after 500 ms when completed ends without a value or fails.
              firstLoadSubscription.Disposable = completed.Materialize().Delay(TimeSpan.FromMilliseconds(500)).Subscribe(_ => isLoading.OnNext(false));
              // Any change set that arrives clears firstLoadSubscription further down, which
              // cancels this pending timer because the data itself ends the load.
              return children;
            })
            .Log(Logger, "ChildrenConnected")
            .Do(_ => { firstLoadSubscription.Disposable = null; })
            .Log(Logger, "ChildrenUpdated")
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(o, 25)
            .Do(_ => isLoading.OnNext(false))
            .Subscribe()
            .DisposeWith(childrenSubscription);
        })
        .DisposeWith(childrenSubscription);

      ConfigureIsLoading(isLoading.Throttle(TimeSpan.FromMilliseconds(50)));
    }

    public void Initialize(INavigationParameters parameters)
    {
      if (parameters.TryGetValue("xamlParam", out string data))
      {
        ParentId = data;
      }
      else
      {
        // Navigating here without "xamlParam" is an error, because the list has no parent to load.
        throw new ArgumentException("ParentId not passed to NodeListPageViewModel");
      }
    }
  }
}
