/// <summary>
/// Provides compile-time constants as 'defined' in the project.
/// </summary>
internal static class ThisAssembly
{
	internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";
}
