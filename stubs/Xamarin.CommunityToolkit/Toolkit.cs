// Stand-in for Xamarin.CommunityToolkit (not served by the package registry): XCT.Init, the XAML
// namespace mapping, and the namespaces the app imports (their members are not called).
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]
[assembly: XmlnsPrefix("http://xamarin.com/schemas/2020/toolkit", "xct")]

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        /// <summary>Nothing to set up here: referencing this keeps the toolkit assembly loaded for XAML.</summary>
        public static void Init()
        {
        }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Xamarin.CommunityToolkit.ObjectModel
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Xamarin.CommunityToolkit.UI
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Xamarin.CommunityToolkit.UI.Views.Options
{
    internal static class NamespaceAnchor
    {
    }
}
