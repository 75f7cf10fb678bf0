/*
 * Lets the user choose which organizations are synced for one sync type, with the choices stored
 * as a set of organization ids in a shared cache. Initialize reads the navigation parameters and
 * creates or receives that cache. It then builds a list of row view models, either from the whole
 * organization tree on the top-level page or from one parent node and its children on a nested
 * page. Opening a row that has children navigates to this same page and passes the same cache, so
 * every nested page edits one set. Save writes each row's state into the cache and goes back; only
 * the top-level page persists the set through the provider.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using DynamicData.Kernel;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
	public class SelectOrganizationsToSyncPageViewModel : ViewModelBase, IInitialize
	{
		private readonly BehaviorSubject<bool> _isLoading;
		private readonly IOrganizationProvider _organizationProvider;
		private readonly ObservableAsPropertyHelper<string> _parentName;
		private readonly IProfileService _profileService;
		private readonly ObservableAsPropertyHelper<string> _subtitle;
		private readonly ObservableCollectionExtended<OrganizationViewModel> _organizations = new ObservableCollectionExtended<OrganizationViewModel>();
		private OrganizationSyncType? _organizationSyncType;
		private Node<IOrganization, string>? _parent;
		private ISourceCache<string, string>? _syncedOrganizations;

		public SelectOrganizationsToSyncPageViewModel(INavigationService navigationService, ILogger logger, IOrganizationProvider organizationProvider, IProfileService profileService, ILocalizer localizer)
			: base(navigationService, logger)
		{
			_organizationProvider = organizationProvider ?? throw new ArgumentNullException(nameof(organizationProvider));
			_profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
			_ = localizer ?? throw new ArgumentNullException(nameof(localizer));

			_isLoading = new BehaviorSubject<bool>(true);
			// Only non-null parents pass the filter, so on the top-level page ParentName keeps the
			// helper's initial value.
			_parentName = this
				.WhenAnyValue(vm => vm.Parent)
				.Where(v => v is not null)
				.Select(o => o!.Item.Name)
				.ToProperty(this, "ParentName");
			// The resource key is built from the enum value; for example, ValidFor gives the key
			// "SelectOrganizationsToSyncPage_Subtitle_ValidFor".
			_subtitle = this
				.WhenAnyValue(vm => vm.OrganizationSyncType)
				.Where(v => v.HasValue)
				.Select(v => localizer[$"SelectOrganizationsToSyncPage_Subtitle_{v}"])
				.ToProperty(this, "Subtitle");

			ConfigureIsLoading(_isLoading, true);
			// Save can execute only while IsLoadingObservable reports false, and that result is
			// observed on the main thread.
			Save = ReactiveCommand.CreateFromTask(
				async () =>
				{
					// Without a sync type there is nothing to save, so the command returns before
					// it raises the loading flag or navigates.
					if (OrganizationSyncType is not OrganizationSyncType organizationSyncType)
					{
						return;
					}

					_isLoading.OnNext(true);

					try
					{
						// Only rows shown on this page are written into the cache; ids from other
						// branches stay as they were.
						foreach (OrganizationViewModel organization in Organizations)
						{
							if (organization.IsSynced)
							{
								SyncedOrganizations!.AddOrUpdate(organization.Id);
							}
							else if (!organization.IsSynced)
							{
								SyncedOrganizations!.RemoveKey(organization.Id);
							}
						}

						// Nested pages only update the shared cache. The top-level page writes the
						// whole accumulated set in one call.
						if (Parent is null)
						{
							// When we select organizations to sync by tree path we should sync after we get back with the fully constructed tree
							await organizationProvider.SetSyncedOrganizationsAsync(SyncedOrganizations!.Items, organizationSyncType).ConfigureAwait(true);
						}

						await NavigationService.GoBackAsync().ConfigureAwait(true);
					}
					finally
					{
						// The flag is cleared even when persisting or navigation throws, so Save
						// can run again.
						_isLoading.OnNext(false);
					}
				},
				IsLoadingObservable.Select(v => !v).ObserveOn(RxApp.MainThreadScheduler));
		}

		public IObservableCollection<OrganizationViewModel> Organizations
		{
			get => _organizations;
		}

		public string ParentName
		{
			get => _parentName.Value;
		}

		public ICommand Save { get; }

		public string Subtitle
		{
			get => _subtitle.Value;
		}

		public OrganizationSyncType? OrganizationSyncType
		{
			get => _organizationSyncType;
			set => this.RaiseAndSetIfChanged(ref _organizationSyncType, value);
		}

		public Node<IOrganization, string>? Parent
		{
			get => _parent;
			set => this.RaiseAndSetIfChanged(ref _parent, value);
		}

		public ISourceCache<string, string>? SyncedOrganizations
		{
			get => _syncedOrganizations;
			set => this.RaiseAndSetIfChanged(ref _syncedOrganizations, value);
		}

		/// <summary>
		/// The parameter names match the tuple names that OrganizationViewModel.Activate passes
		/// when it navigates to a nested page.
		/// </summary>
		public async void Initialize(INavigationParameters parameters)
		{
			Parent = parameters.GetValue<Node<IOrganization, string>?>(nameof(Parent));
			OrganizationSyncType = parameters.GetValue<OrganizationSyncType?>(nameof(OrganizationSyncType));
			SyncedOrganizations = parameters.GetValue<ISourceCache<string, string>?>(nameof(SyncedOrganizations));

			if (OrganizationSyncType is OrganizationSyncType organizationSyncType)
			{
				// A null cache marks the top-level entry: it is seeded once from the provider's
				// stored ids. Nested pages reuse the cache they are given and never reload it.
				if (SyncedOrganizations is null)
				{
					SyncedOrganizations = new SourceCache<string, string>(v => v);

					IReadOnlyCollection<IOrganization> syncedOrganizations = await _organizationProvider.GetSyncedOrganizationsAsync(organizationSyncType).ConfigureAwait(true);

					SyncedOrganizations.EditDiff(syncedOrganizations.Select(o => o.Id), (v1, v2) => v1 == v2);
				}

				// `ToImmutableDictionary` is used because `Dictionary.ContainsKey` is too slow when called a lot
				ImmutableDictionary<string, string> orgAffs = _profileService.OrganizationalAffiliations.GetLastLevels().ToImmutableDictionary(k => k);

				IObservable<IChangeSet<Node<IOrganization, string>, string>> connection;

				// Top level: when the type is ValidFor, regions are dropped before the tree is
				// built from ParentId links. Roots are sorted with regions first and then by name.
				// FirstAsync takes only the first change set, so later provider updates do not
				// reach the list.
				if (Parent is null)
				{
					IObservable<Unit>? initialLoad = null;

					connection = _organizationProvider
						.ConnectAllOrganizations(out initialLoad)
						.Filter(o => OrganizationSyncType is not Contracts.Documents.OrganizationSyncType.ValidFor || !o.IsRegion)
						.ObserveOn(RxApp.TaskpoolScheduler)
						.TransformToTree(o => o.ParentId)
						.Sort(
							OrderedComparer.For<Node<IOrganization, string>>()
								.OrderByDescending(o => o.Item.IsRegion)
								.ThenBy(o => o.Item.Name),
							SortOptimisations.None,
							100)
						.FirstAsync();
				}
				else
				{
					// Nested page: the parent row comes first, followed by its direct children
					// sorted by name.
					connection = new[] { Parent }
						.Concat(Parent.Children.Items.OrderBy(o => o.Item.Name))
						.AsObservableChangeSet(o => o.Key);
				}

				// A row is locked when its key is among the last levels of the user's
				// affiliations. The parent row is treated as childless, so activating it toggles
				// its own state instead of navigating again. The callback clears the loading flag,
				// which enables Save.
				connection
					.Transform(o => new OrganizationViewModel(NavigationService!, organizationSyncType!, SyncedOrganizations!, o, !orgAffs.ContainsKey(o.Key!), o == Parent))
					.BindAndSubscribe(_organizations, this, _ => _isLoading.OnNext(false));
			}
		}

		/// <summary>
		/// One selectable row. It reads its synced state from the shared cache and keeps that state
		/// in step with changes made on any page.
		/// </summary>
		public class OrganizationViewModel : ReactiveObject, IDisposable
		{
			private readonly ObservableAsPropertyHelper<int> _syncedChildCount;
			private readonly CompositeDisposable _disposables = new CompositeDisposable();
			private bool _isSynced;

			public OrganizationViewModel(
				INavigationService navigationService,
				OrganizationSyncType organizationSyncType,
				ISourceCache<string, string> syncedOrganizations,
				Node<IOrganization, string> organization,
				bool canChangeSynced,
				bool treatAsChildless)
			{
				if (navigationService is null)
				{
					throw new ArgumentNullException(nameof(navigationService));
				}

				if (syncedOrganizations is null)
				{
					throw new ArgumentNullException(nameof(syncedOrganizations));
				}

				if (organization is null)
				{
					throw new ArgumentNullException(nameof(organization));
				}

				ParentId = organization.Item.ParentId;
				Id = organization.Item.Id;
				Name = organization.Item.Name;
				CanChangeSynced = canChangeSynced;
				// A row with children navigates when activated, while a childless or parent row
				// toggles.
				HasChildren = !treatAsChildless && organization.Children.Count > 0;
				IsSynced = syncedOrganizations.Items.Contains(Id);

				// Storing the descendant ids as a dictionary keeps the membership test in the
				// filter below cheap, because it runs for every cache change.
				ImmutableDictionary<string, string> descendants = GetDescendants(organization).ToImmutableDictionary(v => v);

				// Counts this id plus any synced descendants. For example, a region that is itself
				// synced and has two of its three children synced shows 3.
				_syncedChildCount = syncedOrganizations.Connect()
					.Filter(v => v == Id || descendants.ContainsKey(v), true)
					.Count()
					.ToProperty(this, "SyncedChildCount", scheduler: RxApp.MainThreadScheduler)
					.DisposeWith(_disposables);

				// This keeps IsSynced in line with edits to the cache, such as a Save on a nested
				// page that adds or removes this id.
				syncedOrganizations
					.Connect()
					.Filter(v => v == Id, true)
					.OnItemAdded(_ => IsSynced = true)
					.OnItemRemoved(_ => IsSynced = false, true)
					.Subscribe()
					.DisposeWith(_disposables);

				// Toggling only changes IsSynced; the cache is not changed until Save copies the
				// row states into it.
				Activate = ReactiveCommand.CreateFromTask(
					async () =>
					{
						if (HasChildren)
						{
							await navigationService.NavigateAsync(
									"SelectOrganizationsToSyncPage",
									("Parent", organization),
									("OrganizationSyncType", organizationSyncType),
									("SyncedOrganizations", syncedOrganizations))
								.ConfigureAwait(true);
						}
						else if (CanChangeSynced)
						{
							IsSynced = !IsSynced;
						}
					});
			}

			public ICommand Activate { get; }

			public bool CanChangeSynced { get; }

			public bool HasChildren { get; }

			public string Id { get; }

			public string Name { get; }

			public string ParentId { get; }

			public int SyncedChildCount
			{
				get => _syncedChildCount.Value;
			}

			public bool IsSynced
			{
				get => _isSynced;
				private set => this.RaiseAndSetIfChanged(ref _isSynced, value);
			}

			/// <summary>
			/// Ends both subscriptions to the shared cache, which outlives this row.
			/// </summary>
			public void Dispose()
			{
				_disposables.Dispose();
			}

			/// <summary>
			/// Walks the tree depth-first and yields the direct children first, then their
			/// descendants. For example, A with children B and C, where B has child D, yields B, C,
			/// D.
			/// </summary>
			private static IEnumerable<string> GetDescendants(Node<IOrganization, string> organization)
			{
				IEnumerable<Node<IOrganization, string>> children = organization.Children.Items;

				return children.Select(c => c.Item.Id).Concat(children.SelectMany(GetDescendants));
			}
		}
	}
}
