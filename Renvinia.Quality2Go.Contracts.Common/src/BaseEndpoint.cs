/*
 * Lists ten base endpoint names; the enum values follow declaration order from zero, so Admin is
 * the default.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public enum BaseEndpoint
    {
        Admin,
        Organization,
        Collection,
        Document,
        Graphics,
        Favorite,
        Login,
        Domain,
        MyPage,
        ApproveBase
    }
}
