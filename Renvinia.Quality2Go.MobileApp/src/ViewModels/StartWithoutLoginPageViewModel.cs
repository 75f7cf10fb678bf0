/*
 * Drives a three-page wizard for choosing a hospital, then optionally a department and a section,
 * and hands the chosen organizations to the Completed command. Hospitals come from the provider's
 * root organizations, with regions filtered out and the rest sorted by name. Selecting a hospital
 * reloads the departments cache, and selecting a department reloads the sections cache, each
 * through its own replaceable subscription. The wizard pages are tracked as a stack of page
 * numbers whose top is CurrentPage. Button captions, the page 2 title and section visibility are
 * derived reactively from the selections and IsLoading.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Documents;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System.Linq;
using System.Windows.Input;
using static Renvinia.Quality2Go.Common.Helpers.DynamicDataExtensions;
using static Renvinia.Quality2Go.Common.Helpers.ObservableExtensions;

namespace Renvinia.Quality2Go.MobileApp.ViewModels
{
    public class StartWithoutLoginPageViewModel : ViewModelBase
    {
        #region ItemViewModel
        /// <summary>
        /// Wraps an organization with its Id and Name for display in pickers; ToString returns Name
        /// so list controls that fall back to ToString show the name.
        /// </summary>
        public class ItemViewModel
        {
            public string Id { get; }
            public string Name { get; }

            public IOrganization Organization { get; }

            public ItemViewModel(string id, string name, IOrganization organization)
            {
                Id = id;
                Name = name;
                Organization = organization;
            }

            public override string ToString()
            {
                return Name;
            }
        }
        #endregion

        /// <summary>
        /// Stack of visited page numbers, seeded with page 1; GoBack never pops the last entry, so
        /// Peek in CurrentPage always has a value.
        /// </summary>
        private readonly Stack<int> _wizardNavigationStack = new Stack<int>(new []{1});

        public StartWithoutLoginPageViewModel(INavigationService navigationService, ILogger logger, IOrganizationProvider organizationProvider, ILocalizer localizer) : base(navigationService, logger)
        {
            if (organizationProvider == null)
                throw new ArgumentNullException(nameof(organizationProvider));
            if (localizer == null)
                throw new ArgumentNullException(nameof(localizer));

            // Hospital list pipeline: root organizations minus regions, wrapped and sorted by
            // name, then bound into _hospitals; the loading signal from the connection is passed
            // to ConfigureIsLoading.
            organizationProvider
                .ConnectRootOrganizations(out var hospitalsLoading)
                .Filter(o => !o.IsRegion)
                .Transform(o => new ItemViewModel(o.Id, o.Name, o))
                .Sort(Comparing<ItemViewModel>.ByProperty(o => o.Name))
                .BindAndSubscribe(ref _hospitals, this);
                
            ConfigureIsLoading(hospitalsLoading);

            Back = ReactiveCommand.Create(GoBack);
            // Skip jumps straight to page 3 whatever is selected, and leaves page 1 or 2 below it
            // so Back returns there.
            Skip = ReactiveCommand.Create(() => GoForward(3));
            Page1Next = ReactiveCommand.Create(() =>
                { 
                    // Page 2 is shown only when the selected hospital has departments; otherwise
                    // the wizard completes at once with just the hospital.
                    if (Departments != null && Departments.Any())
                    {
                        GoForward(2);
                        return;
                    }
                    
                    OnCompleted(SelectedHospital);
                }, 
                 this.WhenAnyValue(
                    vm => vm.SelectedHospital, 
                    vm => vm.Departments, 
                    vm => vm.IsLoading, 
                    (selectedHospital, departments, isLoading) =>
                    {
                        // Disabled while loading. With no hospital selected it is enabled only
                        // when Departments is non-null and empty (Any() == false, not null); in
                        // that case OnCompleted drops the null hospital and Completed receives an
                        // empty list.
                        if (isLoading)
                            return false;
                        
                        if (selectedHospital == null)
                            return departments?.Any() == false;

                        return true;
                    }));
            // Null department or section entries are dropped by OnCompleted, so this completes
            // with one to three organizations, in hospital, department, section order.
            Page2Next = ReactiveCommand.Create(() => OnCompleted(SelectedHospital, SelectedDepartment, SelectedSection), 
                this.WhenAnyValue(vm => vm.IsLoading).Select(isLoading => !isLoading));
            // Unlike the other completions, this passes null rather than a list of organizations.
            Page3Next = ReactiveCommand.Create(() => Completed?.Execute(null));

            // Caption is empty while loading and uses the Next key when no hospital is selected or
            // no departments collection exists yet. Otherwise it follows the department count: for
            // example, zero departments gives the Use key, and three gives the Next key. This
            // matches the choice Page1Next makes between completing and moving to page 2.
            _page1NextText = Renvinia.Quality2Go.Common.Helpers.ObservableExtensions.SelectAndSwitch(this.WhenAnyValue(vm => vm.SelectedHospital, vm => vm.IsLoading,
                    (selectedHospital, isLoading) => (selectedHospital, isLoading)),
                p =>
                {
                    var (selectedHospital, isLoading) = p;
                    // Departments is observed for collection changes, so this text is also
                    // recomputed when departments arrive later.
                    var departments = _departments;
                    
                    if (isLoading)
                        return Observable.Return("");

                    if (selectedHospital == null || departments == null)
                        return Observable.Return(localizer["StartWithoutLoginPage_NextButtonNext"]);

                    return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                            h => ((INotifyCollectionChanged)departments).CollectionChanged += h,
                            h => ((INotifyCollectionChanged)departments).CollectionChanged -= h)
                        .Select(_ => departments.Count)
                        .StartWith(departments.Count)
                        .Select(count => count == 0
                            ? localizer["StartWithoutLoginPage_NextButtonUse"]
                            : localizer["StartWithoutLoginPage_NextButtonNext"]);
                })
                .ToPropertyWithDisposer(this, nameof(Page1NextText));

            // Empty while loading, otherwise always the Use key, since Page2Next always completes.
            _page2NextText = this.WhenAnyValue(vm => vm.IsLoading)
                .Select(isLoading =>
                {
                    if (isLoading)
                        return "";

                    return localizer["StartWithoutLoginPage_NextButtonUse"];
                })
                .ToPropertyWithDisposer(this, nameof(Page2NextText));

            // Falls back to the localized title key until a hospital is chosen, then shows that
            // hospital's name.
            _page2Title = this.WhenAnyValue(vm => vm.SelectedHospital)
                .Select(h => h == null
                    ? localizer["StartWithoutLoginPage_Page2_Title"]
                    : h.Name)
                .ToPropertyWithDisposer(this, nameof(Page2Title))
                .DisposeWith(this);

            // Both caches are keyed by Id, so an organization arriving twice replaces its entry
            // instead of appearing twice.
            var departmentsCache = new SourceCache<ItemViewModel, string>(i => i.Id);
            var sectionsCache = new SourceCache<ItemViewModel, string>(i => i.Id);

            departmentsCache
                .Connect()
                .Sort(Comparing<ItemViewModel>.ByProperty(o => o.Name))
                .BindAndSubscribe(ref _departments, this);
            
            sectionsCache
                .Connect()
                .Sort(Comparing<ItemViewModel>.ByProperty(o => o.Name))
                .BindAndSubscribe(ref _sections, this);

            // Assigning Disposable on a SerialDisposable disposes the previous subscription. The
            // old department feed is stopped before the cache is cleared, so no stale update can
            // refill it.
            var departmentsSubscription = new SerialDisposable().DisposeWith(this);
            // Do runs before Where, so clearing a selection to null also empties the departments;
            // only non-null hospitals start a new feed.
            this.WhenAnyValue(vm => vm.SelectedHospital)
                .Do(a =>
                {
                    departmentsSubscription.Disposable = null;
                    departmentsCache.Clear();
                })
                .Where(h => h != null)
                .SubscribeWithDisposer(this, h =>
                {
                    // Loads the children of the selected hospital into the departments cache; the
                    // loading flag is discarded, so this load does not affect IsLoading.
                    departmentsSubscription.Disposable = organizationProvider.ConnectOrganizations(h.Id, out _)
                        .ObserveOn(RxApp.TaskpoolScheduler)
                        .Transform(d => new ItemViewModel(d.Id, d.Name, d))
                        .PopulateInto(departmentsCache);
                });
            
            
            var sectionsSubscription = new SerialDisposable().DisposeWith(this);
            // Same replace-and-clear pattern as for departments, keyed on the selected department
            // and feeding the sections cache.
            this.WhenAnyValue(vm => vm.SelectedDepartment)
                .Do(a =>
                {
                    sectionsSubscription.Disposable = null;
                    sectionsCache.Clear();
                })
                .Where(d => d != null)
                .SubscribeWithDisposer(this, d =>
                {
                    sectionsSubscription.Disposable = organizationProvider.ConnectOrganizations(d.Id, out _)
                        .ObserveOn(RxApp.TaskpoolScheduler)
                        .Transform(s => new ItemViewModel(s.Id, s.Name, s))
                        .PopulateInto(sectionsCache);
                });

            // True only when not loading and the Sections collection exists and holds at least one
            // item; each collection change re-emits the count.
            _showSections = Renvinia.Quality2Go.Common.Helpers.ObservableExtensions.SelectAndSwitch(this.WhenAnyValue(
                    vm => vm.IsLoading,
                    vm => vm.Sections,
                    (isLoading, a) => (isLoading, a)),
                p =>
                {
                    var (isLoading, sections) = p;
                    if (isLoading)
                        return Observable.Return(false);

                    // Switching on Sections means a replaced collection stops the count stream for
                    // the old one.
                    return sections is {} c
                        ? c.ToObservableChangeSet(s => s.Id)
                            .Count()
                            .Select(count => count > 0)
                        : Observable.Return(false);
                })
                .ToPropertyWithDisposer(this, nameof(ShowSections));
        }

        /// <summary>
        /// The collection fields are assigned through the ref parameter of BindAndSubscribe in the
        /// constructor and are null until then.
        /// </summary>
        private readonly ReadOnlyObservableCollection<ItemViewModel> _departments;
        private readonly ReadOnlyObservableCollection<ItemViewModel> _hospitals;
        private readonly ObservableAsPropertyHelper<string> _page1NextText;
        private readonly ObservableAsPropertyHelper<string> _page2NextText;
        private readonly ObservableAsPropertyHelper<string> _page2Title;
        private readonly ReadOnlyObservableCollection<ItemViewModel> _sections;
        private readonly ObservableAsPropertyHelper<bool> _showSections;
        private ItemViewModel _selectedDepartment;
        private ItemViewModel _selectedHospital;
        private ItemViewModel _selectedSection;

        public ICommand Back { get; }
        public ICommand Completed { get; set; }

        /// <summary>
        /// Top of the navigation stack; RaisePropertyChanged is called explicitly because the stack
        /// itself raises no notifications.
        /// </summary>
        public int CurrentPage => _wizardNavigationStack.Peek();

        public ReadOnlyObservableCollection<ItemViewModel> Departments => _departments;
        public ReadOnlyObservableCollection<ItemViewModel> Hospitals => _hospitals;

        public ICommand Page1Next { get; }
        public string Page1NextText => _page1NextText.Value;
        public ICommand Page2Next { get; }
        public string Page2NextText => _page2NextText.Value;
        public string Page2Title => _page2Title.Value;
        public ICommand Page3Next { get; }

        public ReadOnlyObservableCollection<ItemViewModel> Sections => _sections;

        public ItemViewModel SelectedDepartment
        {
            get => _selectedDepartment;
            set => this.RaiseAndSetIfChanged(ref _selectedDepartment, value);
        }

        public ItemViewModel SelectedHospital
        {
            get => _selectedHospital;
            set => this.RaiseAndSetIfChanged(ref _selectedHospital, value);
        }

        public ItemViewModel SelectedSection
        {
            get => _selectedSection;
            set => this.RaiseAndSetIfChanged(ref _selectedSection, value);
        }

        public bool ShowSections => _showSections.Value;

        public ICommand Skip { get; }

        /// <summary>
        /// Pops one page and returns true. When only page 1 remains, it leaves the stack untouched
        /// and returns false, telling the caller the wizard itself has nothing to go back to.
        /// </summary>
        public bool GoBack()
        {
            if (_wizardNavigationStack.Count > 1)
            {
                _wizardNavigationStack.Pop();
                this.RaisePropertyChanged(nameof(CurrentPage));
                return true;
            }

            return false;
        }

        private void GoForward(int nextPage)
        {
            // Pushing only when the target differs from the top means repeated forward moves to
            // the same page need a single Back to undo. For example, the stack 1, 3 stays 1, 3
            // after a second Skip.
            if (_wizardNavigationStack.Peek() != nextPage)
                _wizardNavigationStack.Push(nextPage);

            // Raised even when nothing was pushed, so bindings recheck CurrentPage either way.
            this.RaisePropertyChanged(nameof(CurrentPage));
        }

        private void OnCompleted(params ItemViewModel[] levels)
        {
            // Nulls are removed before Organization is read, and the immutable list keeps the
            // argument order, so a hospital with no department gives a one-item list.
            Completed?.Execute(levels.Where(l => l != null).Select(l => l.Organization).ToImmutableList());
        }
    }
}
