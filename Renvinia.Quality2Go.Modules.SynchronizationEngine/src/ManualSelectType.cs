namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    /// <summary>Values of the collection sync flags: 1 is selected for sync (2 marks a dropped selection).</summary>
    internal static class ManualSelectType
    {
        public const int Selected = 1;
    }
}
