/*
 * Wraps the static Xamarin.CommunityToolkit.Helpers.XCT.Init call in an instance method, CallInit.
 */
namespace Xamarin.CommunityToolkit.Initializer
{
    internal sealed class XCTInitCaller
    {
        public void CallInit() => Xamarin.CommunityToolkit.Helpers.XCT.Init();
    }
}
