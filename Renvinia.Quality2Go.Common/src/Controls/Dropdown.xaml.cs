/*
 * Expandable selection list: tapping opens it, its height animates from 40 toward the bottom of
 * its parent layout, and tapping a row sets SelectedItem and closes it. The constructor sets up
 * reactive subscriptions that keep the selection valid against ItemsSource, fade the collapsed
 * header, expanded header and selected-item label, call Expand or Collapse whenever IsExpanded
 * changes, and track the item count. IsExpanded is the requested state, while _isActuallyExpanded
 * records only finished animations, and taps toggle from the latter. While the list is open, a
 * global touch subscription closes it on any touch outside its screen bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData.Binding;
using Renvinia.Quality2Go.Common.Helpers;
using ReactiveUI;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Controls
{
	public partial class Dropdown : ContentView, IDisposable
	{
		private readonly IGlobalTouchService _globalTouchService = DependencyService.Get<IGlobalTouchService>();

		/// <summary>
		/// Holds the outside-touch subscription; assigning a new value disposes the previous one,
		/// so Collapse assigning null ends it.
		/// </summary>
		private readonly SerialDisposable _globalTouchSubscription = new SerialDisposable();

		public static readonly BindableProperty AllowDeselectionProperty =
			BindableProperty.Create(
				nameof(AllowDeselection),
				typeof(bool),
				typeof(Dropdown),
				default(bool),
				BindingMode.OneWay);

		public static readonly BindableProperty BorderColorProperty =
			BindableProperty.Create(
				nameof(BorderColor),
				typeof(Color),
				typeof(Dropdown),
				default(Color),
				BindingMode.OneWay);

		public static readonly BindableProperty CollapsedHeaderStyleProperty =
			BindableProperty.Create(
				nameof(CollapsedHeaderStyle),
				typeof(Style),
				typeof(Dropdown),
				null,
				BindingMode.OneWay);

		public static readonly BindableProperty DropdownBackgroundColorProperty =
			BindableProperty.Create(
				nameof(DropdownBackgroundColor),
				typeof(Color),
				typeof(Dropdown),
				default(Color),
				BindingMode.OneWay);

		public static readonly BindableProperty ExpandedHeaderStyleProperty =
			BindableProperty.Create(
				nameof(ExpandedHeaderStyle),
				typeof(Style),
				typeof(Dropdown),
				null,
				BindingMode.OneWay);

		/// <summary>
		/// OneWayToSource: the control computes this from the item count and pushes it out to the
		/// binding source; it is never read from the binding.
		/// </summary>
		public static readonly BindableProperty HasItemsProperty = BindableProperty.Create(
			nameof(HasItems),
			typeof(bool),
			typeof(Dropdown),
			default(bool),
			BindingMode.OneWayToSource);

		public static readonly BindableProperty HeaderProperty = BindableProperty.Create(
			nameof(Header),
			typeof(string),
			typeof(Dropdown),
			null,
			BindingMode.OneWay);

		public static readonly BindableProperty IsExpandedProperty =
			BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Dropdown), default(bool), BindingMode.OneWay);

		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(
				nameof(ItemsSource),
				typeof(IEnumerable),
				typeof(Dropdown),
				null,
				BindingMode.OneWay);

		public static readonly BindableProperty ItemStyleProperty =
			BindableProperty.Create(
				nameof(ItemStyle),
				typeof(Style),
				typeof(Dropdown),
				null,
				BindingMode.OneWay);

		/// <summary>
		/// Two-way by default, so selecting or clearing an item writes back to the bound source.
		/// </summary>
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
			nameof(SelectedItem),
			typeof(object),
			typeof(Dropdown),
			defaultBindingMode: BindingMode.TwoWay);

		/// <summary>
		/// Height of the closed control; Collapse animates back to this value.
		/// </summary>
		public const double CollapsedHeightRequest = 40;
		/// <summary>
		/// Per-row height, used to stop Expand from growing past the last item.
		/// </summary>
		public const double ItemHeight = 46;

		/// <summary>
		/// Shared by Expand and Collapse so that each one waits for the other's running animation
		/// before it starts.
		/// </summary>
		private const string ToggleExpandedAnimationName = "ToggleExpanded";

		/// <summary>
		/// Becomes true only after an expand animation finishes and false after a collapse
		/// finishes; taps decide the direction from this, not from IsExpanded.
		/// </summary>
		private bool _isActuallyExpanded;
		/// <summary>
		/// Null when ItemsSource is null; otherwise holds the latest count, which is used to clamp
		/// the expanded height.
		/// </summary>
		private int? _itemCount;

		public bool AllowDeselection
		{
			get => (bool) GetValue(AllowDeselectionProperty);

			set => SetValue(AllowDeselectionProperty, value);
		}

		public Color BorderColor
		{
			get => (Color) GetValue(BorderColorProperty);

			set => SetValue(BorderColorProperty, value);
		}

		public Style CollapsedHeaderStyle
		{
			get => (Style) GetValue(CollapsedHeaderStyleProperty);

			set => SetValue(CollapsedHeaderStyleProperty, value);
		}

		public Color DropdownBackgroundColor
		{
			get => (Color) GetValue(DropdownBackgroundColorProperty);

			set => SetValue(DropdownBackgroundColorProperty, value);
		}

		public Style ExpandedHeaderStyle
		{
			get => (Style) GetValue(ExpandedHeaderStyleProperty);

			set => SetValue(ExpandedHeaderStyleProperty, value);
		}

		public bool HasItems
		{
			get => (bool) GetValue(HasItemsProperty);
			private set => SetValue(HasItemsProperty, value);
		}

		public string Header
		{
			get => (string) GetValue(HeaderProperty);

			set => SetValue(HeaderProperty, value);
		}

		public bool IsExpanded
		{
			get => (bool) GetValue(IsExpandedProperty);

			set => SetValue(IsExpandedProperty, value);
		}

		public IEnumerable ItemsSource
		{
			get => (IEnumerable) GetValue(ItemsSourceProperty);

			set => SetValue(ItemsSourceProperty, value);
		}

		public Style ItemStyle
		{
			get => (Style) GetValue(ItemStyleProperty);

			set => SetValue(ItemStyleProperty, value);
		}

		public object SelectedItem
		{
			get => GetValue(SelectedItemProperty);

			set => SetValue(SelectedItemProperty, value);
		}

		public Dropdown()
		{
			InitializeComponent();

			// Drops a selection that is not an element of the current ItemsSource (compared by
			// Equals), including when ItemsSource becomes null; a null selection is left alone.
			this.WhenAnyValue(vm => vm.SelectedItem, vm => vm.ItemsSource, (selectedItem, itemSource) => (selectedItem, itemSource))
				.Subscribe(
					p =>
					{
						var (selectedItem, itemSource) = p;
						if (selectedItem == null)
						{
							return;
						}

						if (itemSource == null || !itemSource.Cast<object>().Contains(selectedItem))
						{
							SelectedItem = null;
						}
					});

			// When expanded, the collapsed header is hidden and the expanded header shows if
			// deselection is allowed or nothing is selected; otherwise the selected label shows.
			// When collapsed, the selected label shows if there is a selection, otherwise the
			// collapsed header shows.
			this.WhenAnyValue(vm => vm.IsExpanded, vm => vm.SelectedItem, vm => vm.AllowDeselection,
					(isExpanded, selectedItem, allowDeselection) => (isExpanded, selectedItem, allowDeselection))
				.Subscribe(
					p =>
					{
						var (isExpanded, selectedItem, allowDeselection) = p;
						if (isExpanded)
						{
							CollapsedHeader.FadeTo(0);

							if (allowDeselection || selectedItem == null)
							{
								ExpandedHeader.FadeTo(1);
								SelectedItemLabel.FadeTo(0);
							}
							else
							{
								ExpandedHeader.FadeTo(0);
								SelectedItemLabel.FadeTo(1);
							}
						}
						else
						{
							ExpandedHeader.FadeTo(0);

							if (selectedItem == null)
							{
								CollapsedHeader.FadeTo(1);
								SelectedItemLabel.FadeTo(0);
							}
							else
							{
								CollapsedHeader.FadeTo(0);
								SelectedItemLabel.FadeTo(1);
							}
						}
					});

			// WhenAnyValue emits the current value on subscribe, so a new control with IsExpanded
			// false runs Collapse immediately.
			this.WhenAnyValue(vm => vm.IsExpanded)
				.Subscribe(
					isExpanded =>
					{
						if (isExpanded)
						{
							Expand();
						}
						else
						{
							Collapse();
						}
					});

			// NOTE: Necessary because ItemsSource isn't INotifyCollectionChanged
			this.WhenAnyValue(vm => vm.ItemsSource)
				.SelectAndSwitch(
					i => i is INotifyCollectionChanged collection
						? collection.ObserveCollectionChanges()
							.Select(_ => (int?) i.Cast<object>().Count())
						: i is IReadOnlyCollection<object> readOnlyCollection
							? Observable.Return((int?) readOnlyCollection.Count)
							: i != null
								? Observable.Return((int?) i.Cast<object>().Count())
								: Observable.Return(default(int?)))
				.Subscribe(
					count =>
					{
						// A null count compares false, so a null ItemsSource gives HasItems false
						// and no height clamp. Observable collections are recounted on each change
						// notification, and read-only collections have their Count read once.
						HasItems = count > 0;
						_itemCount = count;
					});
		}

		/// <summary>
		/// Ends only the outside-touch subscription.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);

			_globalTouchSubscription?.Dispose();
		}

		private async void Collapse()
		{
			_globalTouchSubscription.Disposable = null;

			// Waits for a running expand so that the two animations never drive HeightRequest at
			// the same time.
			await this.WhenAnimationsComplete(ToggleExpandedAnimationName).ConfigureAwait(true);

			// Animates the height from its current value to 40 over 250 ms while the wedge rotates
			// to -90 degrees.
			await Task.WhenAll(
					this.AnimateAsync(
						v => HeightRequest = v,
						HeightRequest,
						CollapsedHeightRequest,
						length: 250,
						name: ToggleExpandedAnimationName),
					Wedge.RotateTo(-90))
				.ConfigureAwait(true);

			// Set only after both animations finish, so a tap during the animation still toggles
			// from the expanded state.
			_isActuallyExpanded = false;
		}

		private async void Expand()
		{
			// Needs a Layout parent to raise itself and to measure the available height; otherwise
			// nothing animates and no touch subscription is made.
			if (!(Parent is Layout dropdownParent))
			{
				return;
			}

			// If no IGlobalTouchService is registered, the null-conditional chain yields null and
			// outside touches do not close the list.
			_globalTouchSubscription.Disposable = _globalTouchService?.Connect()
				.Subscribe(
					t =>
					{
						if (!this.GetScreenBounds().Contains(t.X, t.Y))
						{
							IsExpanded = false;
						}
					});

			// Brings the control in front of its siblings so the expanded list draws over them.
			dropdownParent.RaiseChild(this);

			// The target height reaches from the control's top to the parent's bottom; for
			// example, a parent height of 600 and Y of 100 gives 500.
			var expandedHeight = dropdownParent.Height - this.Y;

			await this.WhenAnimationsComplete(ToggleExpandedAnimationName).ConfigureAwait(true);

			await Task.WhenAll(
					this.AnimateAsync(
						v =>
						{
							var decoratedV = v;
							if (_itemCount is { } itemCount)
							{
								// Caps growth at the end of the last row: an ItemsView top of 40
								// with 3 items gives 40 + 3 × 46 = 178, so with a 500 target the
								// height stops at 178.
								decoratedV = Math.Min(v, ItemsView.Bounds.Top + (itemCount * ItemHeight));
							}

							HeightRequest = decoratedV;
						},
						HeightRequest,
						expandedHeight,
						length: 250,
						name: ToggleExpandedAnimationName),
					Wedge.RotateTo(90))
				.ConfigureAwait(true);

			_isActuallyExpanded = true;
		}

		/// <summary>
		/// Each row's BindingContext is its item; a sender without a BindingContext is ignored.
		/// </summary>
		private void ItemTapGestureRecognizer_OnTapped(object sender, EventArgs e)
		{
			if (sender is View {BindingContext: { } item})
			{
				SelectedItem = item;
				IsExpanded = false;
			}
		}

		private void LabelTapGestureRecognizer_OnTapped(object sender, EventArgs e)
		{
			// Deselects only when fully open, so tapping the label during an expand animation does
			// not clear the selection.
			if (_isActuallyExpanded && AllowDeselection)
			{
				SelectedItem = null;
			}

			ToggleExpanded(false);
		}

		/// <summary>
		/// Always requests the expanded state, whatever the current state is.
		/// </summary>
		private void RootTapGestureRecognizer_OnTapped(object sender, EventArgs e)
		{
			ToggleExpanded(true);
		}

		private void ToggleCollapsedButton_OnClicked(object sender, EventArgs e)
		{
			ToggleExpanded(false);
		}

		private void ToggleExpanded(bool onlyToExpanded = false)
		{
			// If the settled state is expanded and onlyToExpanded is false, this gives false and
			// collapses; if the settled state is collapsed, it gives true; onlyToExpanded true
			// always gives true.
			IsExpanded = (!_isActuallyExpanded) | onlyToExpanded;
		}
	}
}
