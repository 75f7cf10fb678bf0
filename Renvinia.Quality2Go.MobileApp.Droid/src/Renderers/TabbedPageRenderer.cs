/*
 * Android renderer for the tabbed page's bottom bar. After the page is created, it finds the
 * BottomNavigationView inside the first child layout. It then styles the bar's labels and icons,
 * inserts an inflated highlight strip above the bar, and registers itself for tab reselection.
 * Reselecting the current tab pops that tab's navigation stack back to its root page.
 */
using Android.Widget;
using Google.Android.Material.BottomNavigation;
using System.Linq;
using Android.Views;
using Google.Android.Material.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using TabbedPageRenderer = Xamarin.Forms.Platform.Android.AppCompat.TabbedPageRenderer;
using View = Android.Views.View;
using RelativeLayout = Android.Widget.RelativeLayout;

namespace Renvinia.Quality2Go.MobileApp.Droid.Renderers
{
  public class TabbedPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.TabbedPageRenderer, NavigationBarView.IOnItemReselectedListener, BottomNavigationView.IOnNavigationItemReselectedListener
  {
    public TabbedPageRenderer(Android.Content.Context context) : base(context)
    {
    }

    protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
    {
      base.OnElementChanged(e);

      // Expects the first child to be a layout whose second child is the bottom bar; if the
      // structure differs, nothing is styled or registered.
      if (GetChildAt(0) is not ViewGroup parent)
      {
        return;
      }

      if (parent.GetChildAt(1) is not BottomNavigationView bottomNavigationView)
      {
        return;
      }

      bottomNavigationView.SetOnNavigationItemReselectedListener(this);

      #region TestBorder

      // A null tint keeps the icons' own colors.
      bottomNavigationView.ItemIconTintList = null;
      bottomNavigationView.LabelVisibilityMode = LabelVisibilityMode.LabelVisibilityLabeled;
      // The checked tab uses BarTextColor and every other tab uses UnselectedTabColor; the negated
      // attribute matches the unchecked state.
      var colorStateList = new Android.Content.Res.ColorStateList(new[] { new[] { Android.Resource.Attribute.StateChecked }, new[] { -Android.Resource.Attribute.StateChecked } }, new int[] { Element.BarTextColor.ToAndroid(), Element.UnselectedTabColor.ToAndroid() });

      bottomNavigationView.ItemTextColor = colorStateList;

      var menuView = LayoutInflater.From(this.Context)?.Inflate(Resource.Layout.item_MainTab_Highlighted, null);
      // Full parent width, a height of 30 pixels, and placed directly above the bar.
      RelativeLayout.LayoutParams lp = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, 30);
      lp.AddRule(LayoutRules.Above, bottomNavigationView.Id);
      // Index 2 places the strip after the bar in the parent's child order.
      parent.AddView(menuView, 2, lp);

      #endregion
    }

    public void OnNavigationItemReselected(IMenuItem item)
    {
      if (Element is not TabbedPage tabPageHolder)
      {
        return;
      }

      // Finds the tab by matching its title text; if no page matches, or the match is not a
      // NavigationPage, nothing happens.
      var msItem = tabPageHolder.Children.FirstOrDefault(c => c.Title == item.TitleFormatted?.ToString());

      if (msItem is NavigationPage np)
      {
        // The pop is not awaited.
        np.PopToRootAsync();
      }
    }
  }
}
