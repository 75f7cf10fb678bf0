namespace Renvinia.Quality2Go.Contracts.Common.Tags
{
    /// <summary>
    /// Region is the zero value, so an unset PublisherLevel reads as Region.
    /// </summary>
    public enum PublisherLevel
    {
        /// <summary>
        /// Publishers represents a region - a comittee, a kind of entity that has no place in reality.
        /// It's usually focused on education - it may also be represented as "none"
        ///
        /// Required - not displayed in the tags
        /// </summary>
        Region,

        /// <summary>
        /// This publisher represents a top-level reality - can also represent a specialized remove facility.
        ///
        /// Required - not displayed in the tags
        /// </summary>
        Hospital,
        
        /// <summary>
        /// This publisher represents a subsection of an organization - a department, function or consultant
        /// </summary>
        Department,

        /// <summary>
        /// This is used when no publisher is available - works for hospitals and departments, but not a specific individual
        /// </summary>
        None
    }
}
