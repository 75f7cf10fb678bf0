/*
 * Tabbed page whose tabs are built from an observable collection of DynamicTab descriptions and
 * kept in step with that collection's change events. Each tab starts as a navigation page whose
 * root is a placeholder showing LoadingTemplate. The real page is resolved from the DI container,
 * after loading its module if one is named, only when the tab is both active and ready. A tab
 * becomes active when it becomes CurrentPage and ready once this page has appeared. SelectedTab,
 * set directly or through the "selectedTab" navigation parameter, picks the current tab by Name,
 * falling back to Page.
 */
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Coordinators;
using DryIoc;
using DynamicData;
using DynamicData.Binding;
using Prism;
using Prism.Modularity;
using Prism.Navigation;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Controls
{
	/// <summary>
	/// Name, or Page when Name is null, is the key matched against SelectedTab; Module, when set,
	/// is loaded before Page is resolved.
	/// </summary>
	public class DynamicTab
	{
		public ImageSource IconActive { get; set; }
		public ImageSource IconInactive { get; set; }
		public string Module { get; set; }
		public string Name { get; set; }
		public string Page { get; set; }
		public string Parameters { get; set; }
		public bool StartAsCurrent { get; set; }
		public string Title { get; set; }
	}

	public class DynamicTabbedPage<TViewModel> : CoordinatedTabbedPage<TViewModel>, IInitialize where TViewModel : ViewModelBase
	{
		/// <summary>
		/// Per-tab wrapper that defers creating the real page until it is both active and ready,
		/// then replaces its placeholder root.
		/// </summary>
		private sealed class TabNavigationPage : NavigationPage, IActiveAware
		{
			#region Constructors

			/// <summary>
			/// The placeholder becomes the root so the tab can be shown before its page exists.
			/// </summary>
			public TabNavigationPage(DynamicTab tab, Func<Page> pageFactory, ControlTemplate loadingTemplate)
				: base(new DummyPage(loadingTemplate))
			{
				_pageFactory = pageFactory ?? throw new ArgumentNullException(nameof(pageFactory));

				Tab = tab ?? throw new ArgumentNullException(nameof(tab));

				Title = tab.Title;
				IconImageSource = tab.IconInactive;

				NavigationPage.SetHasNavigationBar(this, false);

				IsActiveChanged += TabNavigationPage_IsActiveChanged;
			}

			#endregion Constructors

			#region Events

			public event EventHandler IsActiveChanged;

			#endregion Events

			#region Properties
			private readonly Func<Page> _pageFactory;
			private bool _isActive;

			public DynamicTab Tab { get; }

			public bool IsActive
			{
				get => _isActive;
				set
				{
					if (_isActive != value)
					{
						_isActive = value;
						OnIsActiveChanged();
					}
				}
			}

			/// <summary>
			/// Only SetReady sets this, and nothing clears it.
			/// </summary>
			private bool IsReady { get; set; }

			#endregion Properties

			#region Methods

			/// <summary>
			/// Raises the change handling even when IsActive did not change, so a tab that was
			/// already active loads its page now.
			/// </summary>
			public void SetReady()
			{
				IsReady = true;
				OnIsActiveChanged();
			}

			private void OnIsActiveChanged()
			{
				try
				{
					// Failures while swapping the icon are swallowed so IsActiveChanged is still
					// raised.
					IconImageSource = IsActive ? Tab.IconActive : Tab.IconInactive;
				}
				catch
				{
					// ignored
				}

				IsActiveChanged?.Invoke(this, System.EventArgs.Empty);
			}

			/// <summary>
			/// The new page is inserted below the placeholder and the stack is popped back to it,
			/// which removes the placeholder without animation.
			/// </summary>
			private async Task ReplaceRootAsync(Page page)
			{
				var oldRoot = Navigation.NavigationStack[0];

				Navigation.InsertPageBefore(page, oldRoot);
				await PopToRootAsync(false).ConfigureAwait(true);
			}

			private async void TabNavigationPage_IsActiveChanged(object sender, System.EventArgs e)
			{
				if (IsActive && IsReady)
				{
					// Once the root is a real page this check fails, so the factory runs at most
					// once per successful load.
					if (RootPage is DummyPage)
					{
						var page = _pageFactory();

						await ReplaceRootAsync(page).ConfigureAwait(true);
					}
				}
			}

			#endregion Methods

			private sealed class DummyPage : ContentPage
			{
				public DummyPage(ControlTemplate loadingTemplate)
				{
					ControlTemplate = loadingTemplate;
				}
			}
		}

		#region Constructors

		public DynamicTabbedPage(ILogger logger, IContainer container, IModuleManager moduleManager)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			_logger = logger.ForContext<DynamicTabbedPage<TViewModel>>();
			_container = container ?? throw new ArgumentNullException(nameof(container));
			_moduleManager = moduleManager ?? throw new ArgumentNullException(nameof(moduleManager));

			// A plain Page is not a TabNavigationPage, so the CurrentPage change handlers do
			// nothing for this placeholder.
			CurrentPage = new Page();
		}

		private void InsertTab(DynamicTab tab, int index)
		{
			var pageName = tab.Page;

			var page = new TabNavigationPage(tab, () =>
			{
				// The exception filter increments attempt on every failure: values 1 to 4 pass and
				// retry, and at the fifth failure 5 < 5 is false, so the second catch wraps and
				// throws. That gives five tries, each reloading the module.
				const int maxAttempts = 5;
				var attempt = 1;

				while (true)
				{
					try
					{
						if (tab.Module != null)
						{
							_logger.Debug("Loading module {Module}", tab.Module);
							_moduleManager.LoadModule(tab.Module);
						}

						_logger.Debug("Loading tab page {Page}", pageName);

						var tabPage = (Page)_container.Resolve<object>(pageName);

						return tabPage;
					}
					catch (Exception ex) when (attempt++ < maxAttempts)
					{
						_logger.Warning(ex, "Exception loading page {Page} in module {Module} (attempt {Attempt} of {MaxAttempts})",
							pageName, tab.Module, attempt, maxAttempts);

						continue;
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Exception loading page {Page} in module {Module} (attempt {Attempt} of {MaxAttempts})",
							pageName, tab.Module, attempt, maxAttempts);

						throw new DynamicTabNotResolvableException(tab.Module, pageName, ex);
					}
				}
			}, LoadingTemplate);

			Children.Insert(index, page);

			// Each matching tab overwrites CurrentPage, so the last match inserted wins.
			if (SelectedTab == (tab.Name ?? pageName) || tab.StartAsCurrent)
			{
				CurrentPage = page;
			}
		}

		/// <summary>
		/// Does nothing until the page has appeared; tabs inserted while hidden become ready on the
		/// next OnAppearing.
		/// </summary>
		private void MarkTabsReady()
		{
			if (!_hasAppeared) return;

			foreach (var tab in Children.OfType<TabNavigationPage>())
			{
				tab.SetReady();
			}
		}

		private void RecreateTabs()
		{
			// Remove all the children - eg. all the tabs
			Children.Clear();

			// Add them back in from scratch
			foreach (var tab in Tabs)
			{
				InsertTab(tab, Children.Count);
			}

			// The rebuilt tabs are marked ready if the page is already visible, so the current one
			// can load.
			MarkTabsReady();
		}

		private void RemoveTab(DynamicTab tab)
		{
			// DynamicTab does not override equality, so only the same instance matches; an unknown
			// tab is ignored.
			var page = Children.OfType<TabNavigationPage>().FirstOrDefault(p => p.Tab == tab);

			if (page != null)
			{
				Children.Remove(page);
			}
		}

		#endregion Constructors

		#region Events
		private readonly IContainer _container;
		private readonly ILogger _logger;
		private readonly IModuleManager _moduleManager;

		public static readonly BindableProperty LoadingTemplateProperty =
			BindableProperty.Create(nameof(LoadingTemplate), typeof(ControlTemplate), typeof(DynamicTabbedPage<>));

		public static readonly BindableProperty SelectedTabProperty =
			BindableProperty.Create(nameof(SelectedTab), typeof(string), typeof(DynamicTabbedPage<TViewModel>));

		public static readonly BindableProperty TabsProperty =
			BindableProperty.Create(nameof(Tabs), typeof(IObservableCollection<DynamicTab>), typeof(DynamicTabbedPage<>), new ObservableCollectionExtended<DynamicTab>());

		#endregion Events

		#region Properties
		/// <summary>
		/// Set by OnAppearing and cleared by OnDisappearing; gates MarkTabsReady.
		/// </summary>
		private bool _hasAppeared;

		public ControlTemplate LoadingTemplate
		{
			get => (ControlTemplate)GetValue(LoadingTemplateProperty);
			set => SetValue(LoadingTemplateProperty, value);
		}

		public string SelectedTab
		{
			get => (string)GetValue(SelectedTabProperty);
			set => SetValue(SelectedTabProperty, value);
		}

		public IObservableCollection<DynamicTab> Tabs
		{
			get => (IObservableCollection<DynamicTab>)GetValue(TabsProperty);
			private set => SetValue(TabsProperty, value);
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// A missing parameter leaves SelectedTab unchanged.
		/// </summary>
		public void Initialize(INavigationParameters parameters)
		{
			var selectedTab = parameters.GetValue<string>("selectedTab");

			if (selectedTab != null)
			{
				SelectedTab = selectedTab;
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			_hasAppeared = true;

			MarkTabsReady();
		}

		protected override void OnDisappearing()
		{
			// Tabs already marked ready stay ready; only later insertions wait for the next
			// appearance.
			_hasAppeared = false;

			base.OnDisappearing();
		}

		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == TabsProperty.PropertyName)
			{
				// Paired with the unsubscription in OnPropertyChanging, so only the current
				// collection is observed.
				Tabs.CollectionChanged += Tabs_CollectionChanged;

				RecreateTabs();
			}

			// The new current tab is activated here and the old one deactivated in
			// OnPropertyChanging, which triggers the lazy page load.
			if (propertyName == nameof(CurrentPage))
			{
				if (CurrentPage is TabNavigationPage tab)
				{
					tab.IsActive = true;
				}
			}

			if (propertyName == SelectedTabProperty.PropertyName)
			{
				// If no tab has the selected key, the current page stays as it is.
				var selected =
					Children
					.OfType<TabNavigationPage>().FirstOrDefault(t => (t.Tab.Name ?? t.Tab.Page) == SelectedTab);

				if (selected != null)
				{
					CurrentPage = selected;
				}
			}
		}

		protected override void OnPropertyChanging(string propertyName = null)
		{
			base.OnPropertyChanging(propertyName);

			if (propertyName == TabsProperty.PropertyName)
			{
				Tabs.CollectionChanged -= Tabs_CollectionChanged;
			}

			if (propertyName == nameof(CurrentPage))
			{
				if (CurrentPage is TabNavigationPage tab)
				{
					tab.IsActive = false;
				}
			}
		}

		private void Tabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Every existing tab page is removed.
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				var tabs = Children.OfType<TabNavigationPage>().Select(p => p.Tab).ToArray();

				foreach (var tab in tabs)
				{
					RemoveTab(tab);
				}

				// Then the collection's current tabs are added back in order.
				foreach (var tab in Tabs)
				{
					InsertTab(tab, Children.Count);
				}
			}
			else
			{
				// Old items are removed and new items inserted from NewStartingIndex, e.g. adding
				// one tab at index 2 calls InsertTab(tab, 2); for a removal NewItems is null, so
				// nothing is inserted. A move or replace is handled as a remove followed by
				// inserts.
				var tabs = (e.NewItems?.OfType<DynamicTab>().ToImmutableList() ?? ImmutableList<DynamicTab>.Empty);
				var index = e.NewStartingIndex;

				foreach (var tab in (e.OldItems?.OfType<DynamicTab>().ToImmutableList() ?? ImmutableList<DynamicTab>.Empty))
				{
					RemoveTab(tab);
				}

				foreach (var tab in tabs)
				{
					InsertTab(tab, index++);
				}
			}

			// Newly inserted tabs need this to load if the page is already visible.
			MarkTabsReady();
		}

		#endregion Methods
	}
}
