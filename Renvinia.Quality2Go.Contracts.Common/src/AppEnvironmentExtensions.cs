/*
 * Toggles the environment: Production gives Test, and any other value gives Production.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    public static class AppEnvironmentExtensions
    {
        public static AppEnvironment Swap(this AppEnvironment currentEnvironment) =>
            currentEnvironment == AppEnvironment.Production ? AppEnvironment.Test : AppEnvironment.Production;
    }
}
