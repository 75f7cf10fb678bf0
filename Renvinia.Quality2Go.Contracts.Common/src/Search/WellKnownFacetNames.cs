/*
 * Collects the facet names used in search terms as shared constants. Each one is built from a
 * string literal through the implicit conversion, so the constructor's non-blank check runs once
 * during static initialization. Term.MatchTypeAndText pairs Type with Text, and
 * TermExtensions.UsesFacet can test any of these names.
 */
namespace Renvinia.Quality2Go.Contracts.Common.Search
{

    public static class WellKnownFacetNames
    {
        #region Public Fields

        public static readonly WellKnownFacetName DocumentType = "DocumentType";

        public static readonly WellKnownFacetName EmergencyCategory = "EmergencyCategory";

        public static readonly WellKnownFacetName IsApprovalTask = "IsApprovalTask";

        public static readonly WellKnownFacetName IsFavorite = "IsFavorite";

        public static readonly WellKnownFacetName IsReceiptTask = "IsReceiptTask";

        public static readonly WellKnownFacetName IsSynced = "IsSynced";

        public static readonly WellKnownFacetName IsTask = "IsTask";

        public static readonly WellKnownFacetName PublishedByOrganization = "PublishedByOrganization";

        public static readonly WellKnownFacetName QuickguideCategory = "QuickguideCategory";

        public static readonly WellKnownFacetName Text = "Text";

        public static readonly WellKnownFacetName Type = "Type";

        public static readonly WellKnownFacetName ValidForOrganization = "ValidForOrganization";

        #endregion
    }

}
