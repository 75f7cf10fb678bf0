namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.DataModel
{
    /// <summary>
    /// Download envelope for the organisation tree. regionalLevel is merged with organisation.
    /// </summary>
    public class OrganisationRoot
    {
        public bool success;
        public OrgLevel[] organisation;
        public OrgLevel regionalLevel; // The OrganisationRoot also contain the regional level, but its merged with the organisation.
        public int totalLevelCount;
    }
}
