// Stand-in for Xamarin.Google.Android.Material's bottom navigation bar: a menu of items, one checked, with selected/reselected listeners.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;
using Google.Android.Material.BottomNavigation;

namespace Google.Android.Material.Navigation
{
    public class NavigationBarView : FrameLayout
    {
        private IOnItemSelectedListener _selected;

        public NavigationBarView(Context context) : base(context)
        {
        }

        public interface IOnItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem item);
        }

        public interface IOnItemReselectedListener
        {
            void OnNavigationItemReselected(IMenuItem item);
        }

        /// <summary>
        /// Items can be added without limit, where Material's bottom navigation bar throws once a
        /// sixth item is added.
        /// </summary>
        public IMenu Menu { get; } = new Menu();

        public ColorStateList ItemIconTintList { get; set; }

        public ColorStateList ItemTextColor { get; set; }

        public LabelVisibilityMode LabelVisibilityMode { get; set; } = LabelVisibilityMode.LabelVisibilityAuto;

        protected Action<IMenuItem> Reselected { get; set; }

        /// <summary>Selecting the checked item again tells the reselected listener; another item is checked if the selected listener accepts it.</summary>
        public int SelectedItemId
        {
            get => Find(i => i.IsChecked)?.ItemId ?? 0;
            set
            {
                var item = Find(i => i.ItemId == value);
                if (item == null)
                    return;
                if (item.IsChecked)
                    Reselected?.Invoke(item);
                else if (_selected == null || _selected.OnNavigationItemSelected(item))
                    item.SetChecked(true);
            }
        }

        public void SetOnItemSelectedListener(IOnItemSelectedListener listener) => _selected = listener;

        public void SetOnItemReselectedListener(IOnItemReselectedListener listener) => Reselected = listener == null ? null : listener.OnNavigationItemReselected;

        private IMenuItem Find(Func<IMenuItem, bool> match)
        {
            for (var i = 0; i < Menu.Size(); i++)
            {
                if (match(Menu.GetItem(i)))
                    return Menu.GetItem(i);
            }

            return null;
        }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    using Google.Android.Material.Navigation;

    public enum LabelVisibilityMode
    {
        LabelVisibilityAuto = -1,
        LabelVisibilitySelected = 0,
        LabelVisibilityLabeled = 1,
        LabelVisibilityUnlabeled = 2
    }

    public class BottomNavigationView : NavigationBarView
    {
        public BottomNavigationView(Context context) : base(context)
        {
        }

        public interface IOnNavigationItemReselectedListener
        {
            void OnNavigationItemReselected(IMenuItem item);
        }

        public void SetOnNavigationItemReselectedListener(IOnNavigationItemReselectedListener listener) =>
            Reselected = listener == null ? null : listener.OnNavigationItemReselected;
    }
}
