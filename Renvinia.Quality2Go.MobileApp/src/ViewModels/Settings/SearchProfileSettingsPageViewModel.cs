/*
 * Lets the user pick a hospital, then a department, then a section from the organization tree, and
 * saves that path as the search profile. Initialize loads all organizations, keeps the ones
 * passing IsSyncedAtAll plus all their ancestors, and builds a tree whose top-level nodes fill
 * Hospitals. It then preselects levels from the stored search profile, or from the organizational
 * affiliations when there is none. Setting SelectedHospital replaces Departments with that
 * hospital's children, and setting SelectedDepartment replaces Sections in the same way. The Show
 * flags follow the loading state and the selections, and Apply saves the chosen ids and navigates
 * back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class SearchProfileSettingsPageViewModel : ViewModelBase, IInitialize
    {
        private readonly IOrganizationProvider _organizationProvider;
        private readonly IProfileService _profileService;
        /// <summary>
        /// Derived visibility flags for the three pickers; each starts false and is recomputed
        /// whenever its source properties change.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _showDepartments;
        private readonly ObservableAsPropertyHelper<bool> _showHospitals;
        private readonly ObservableAsPropertyHelper<bool> _showSections;
        private bool _isEmpty;
        /// <summary>
        /// Filled once in Initialize; Departments and Sections are replaced as whole lists instead
        /// of being changed in place.
        /// </summary>
        private readonly ObservableCollectionExtended<ItemViewModel> _hospitals = new ObservableCollectionExtended<ItemViewModel>();
        private IReadOnlyCollection<ItemViewModel> _departments;
        private IReadOnlyCollection<ItemViewModel> _sections;
        private ItemViewModel _selectedDepartment;
        private ItemViewModel _selectedHospital;
        private ItemViewModel _selectedSection;

        public SearchProfileSettingsPageViewModel(INavigationService navigationService,
                                                  ILogger logger,
                                                  IProfileService profileService,
                                                  IOrganizationProvider organizationProvider) : base(navigationService, logger)
        {
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _organizationProvider = organizationProvider ?? throw new ArgumentNullException(nameof(organizationProvider));
            Apply = ReactiveCommand.CreateFromTask(async () =>
            {
                // The loading handle is disposed when the lambda exits, so the loading state ends
                // even if the update or navigation throws.
                using var _ = StartLoading();
                // Levels are positional (hospital, department, section) and unselected levels are
                // left out, so choosing only a hospital saves { hospitalId }. The existing
                // profile passed in is ignored and replaced by this single reference.
                await profileService.UpdateSearchProfile(a => new[] { new OrganizationRef(new[] { SelectedHospital?.Id, SelectedDepartment?.Id, SelectedSection?.Id }.Where(id => id != null)) }).ConfigureAwait(true);
                // Runs only after the update has completed, so a failed save leaves the page open.
                await NavigationService.GoBackAsync().ConfigureAwait(true);
            });

            // Hides the hospital picker while loading and permanently once Initialize finds no
            // organizations.
            _showHospitals = this.WhenAnyValue(vm => vm.IsLoading, vm => vm.IsEmpty, (isLoading, isEmpty) => !isLoading && !isEmpty)
                                 .ToPropertyWithDisposer(this, nameof(ShowHospitals), false, false);
            // A hospital with no children keeps the department picker hidden, as does a null
            // selection, since null == true is false.
            _showDepartments = this.WhenAnyValue(vm => vm.SelectedHospital, vm => vm.IsLoading, (h, isLoading) => h?.Children.Any() == true && !isLoading)
                                   .ToPropertyWithDisposer(this, nameof(ShowDepartments), false, false);
            _showSections = this.WhenAnyValue(vm => vm.SelectedDepartment, vm => vm.IsLoading, (d, isLoading) => d?.Children.Any() == true && !isLoading)
                                .ToPropertyWithDisposer(this, nameof(ShowSections), false, false);
        }

        public ICommand Apply { get; }

        public bool IsEmpty
        {
            get => _isEmpty;
            private set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
        }

        public IReadOnlyCollection<ItemViewModel> Departments
        {
            get => _departments;
            // Null is stored as an empty list, so after the first assignment bindings never see
            // null; before any hospital is selected the field is still null.
            private set => this.RaiseAndSetIfChanged(ref _departments, value ?? ImmutableList<ItemViewModel>.Empty);
        }

        public IObservableCollection<ItemViewModel> Hospitals => _hospitals;

        public IReadOnlyCollection<ItemViewModel> Sections
        {
            get => _sections;
            private set => this.RaiseAndSetIfChanged(ref _sections, value ?? ImmutableList<ItemViewModel>.Empty);
        }

        public ItemViewModel SelectedDepartment
        {
            get => _selectedDepartment;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedDepartment, value);
                // Sections always tracks the current department's children, or becomes empty when
                // the department is cleared.
                Sections = value?.Children;
            }
        }

        public ItemViewModel SelectedHospital
        {
            get => _selectedHospital;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedHospital, value);
                // Assigning a hospital here is what gives Initialize a Departments list to match
                // the stored department against.
                Departments = value?.Children;
            }
        }

        public ItemViewModel SelectedSection
        {
            get => _selectedSection;
            set => this.RaiseAndSetIfChanged(ref _selectedSection, value);
        }

        public bool ShowDepartments => _showDepartments.Value;

        public bool ShowHospitals => _showHospitals.Value;

        public bool ShowSections => _showSections.Value;

        /// <summary>
        /// Steps run in order: load organizations, add ancestors, build the tree, fill Hospitals,
        /// then restore the stored selection level by level.
        /// </summary>
        public async void Initialize(INavigationParameters parameters)
        {
            using var _ = StartLoading();
            var allOrganizations = await _organizationProvider.GetAllOrganizationsAsync().ConfigureAwait(true);

            // Climbs one level per call. For a synced section S under department D under hospital
            // H, the first call yields D, the recursive call yields H, and the third finds no
            // parent and ends the chain.
            IEnumerable<IOrganization> EnrichedByParents(IEnumerable<IOrganization> children)
            {
                var parents = children.Select(n => n.ParentId)
                                      .Distinct()
                                      .SelectMany(pid => allOrganizations.Where(n => n.Id == pid))
                                      .ToList();
                // Ends the recursion once no organization's Id matches any ParentId, as at the top
                // of the tree.
                if (!parents.Any())
                {
                    return Enumerable.Empty<IOrganization>();
                }

                return parents.Concat(EnrichedByParents(parents));
            }

            var nodes = allOrganizations.Where(o => o.IsSyncedAtAll()).ToImmutableList().ToBuilder();
            //make sure we add parents as well, make it again a distinct set
            nodes.AddRange(EnrichedByParents(nodes).Distinct());

            // With no organizations there is nothing to show or preselect, so IsEmpty keeps
            // ShowHospitals false.
            if (!nodes.Any())
            {
                IsEmpty = true;
                return;
            }

            // Nodes are keyed by Id and linked through ParentId; FirstAsync takes the first
            // emitted snapshot of top-level nodes, and each is wrapped in an ItemViewModel that
            // wraps its own subtree.
            _hospitals.AddRange(await nodes.AsObservableChangeSet(n => n.Id)
                                           .TransformToTree(n => n.ParentId)
                                           .Transform(n => new ItemViewModel(n))
                                           .ToCollection()
                                           .FirstAsync()
                                           .ToTask()
                                           .ConfigureAwait(true));

            // An existing search profile takes precedence over the organizational affiliations;
            // the Primary levels are read as hospital, department and section by position.
            var oa = _profileService.SearchProfile ?? _profileService.OrganizationalAffiliations;
            var selected = oa?.Primary?.Levels ?? ImmutableList<string>.Empty;
            // For example, levels ["h1", "d2"] give hospital h1, department d2 and no section.
            var selectedHospital = selected.FirstOrDefault();
            var selectedDepartment = selected.Skip(1).FirstOrDefault();
            var selectedSection = selected.Skip(2).FirstOrDefault();

            // Each id is searched only among the children of the level matched before it, so an id
            // that no longer matches leaves that level and every deeper level unselected.
            if (selectedHospital != null)
            {
                try
                {
                    //set values in original hospital, etc. so we can reference them for other levels
                    SelectedHospital = Hospitals.FirstOrDefault(h => h.Id == selectedHospital);
                    if (SelectedHospital != null && selectedDepartment != null)
                    {
                        // Searches the same objects that Departments now holds, so the picker's
                        // selection refers to an item in its own list.
                        SelectedDepartment = SelectedHospital.Children.FirstOrDefault(h => h.Id == selectedDepartment);
                        if (SelectedDepartment != null && selectedSection != null)
                        {
                            SelectedSection = SelectedDepartment.Children.FirstOrDefault(h => h.Id == selectedSection);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Exception occurred loading search profile.");
                }
            }
        }

        /// <summary>
        /// Immutable snapshot of one tree node and its whole subtree, built recursively from the
        /// DynamicData node.
        /// </summary>
        public class ItemViewModel
        {
            public ItemViewModel(Node<IOrganization, string> node)
            {
                Id = node.Item.Id;
                Name = node.Item.Name;
                Organization = node.Item;
                // Child levels are sorted by Name; the top-level Hospitals list is not sorted
                // here.
                Children = node.Children.Items.Select(n => new ItemViewModel(n)).OrderBy(n => n.Name).ToImmutableList();
            }

            public IImmutableList<ItemViewModel> Children { get; }

            public string Id { get; }

            public string Name { get; }

            public IOrganization Organization { get; }

            /// <summary>
            /// Returns Name, so any control that displays items through ToString shows the
            /// organization name.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
