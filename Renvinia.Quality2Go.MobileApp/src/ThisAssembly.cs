using System;
using System.Reflection;

[assembly: AssemblyTitle(ThisAssembly.AssemblyTitle)]
[assembly: AssemblyConfiguration(ThisAssembly.AssemblyConfiguration)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]
[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]

/// <summary>
/// Provides compile-time constants as 'defined' in the project.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
static class ThisAssembly
{
	/// <summary>"Renvinia.Quality2Go.MobileApp"</summary>
	internal const string AssemblyTitle = "Renvinia.Quality2Go.MobileApp";
	/// <summary>"Renvinia.Quality2Go.MobileApp"</summary>
	internal const string AssemblyName = "Renvinia.Quality2Go.MobileApp";
	/// <summary>"1.0.0.0"</summary>
	internal const string AssemblyVersion = "1.0.0.0";
	/// <summary>"f73c51c0541e6165275655ba1ac97222f06ac980"</summary>
	internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";
	internal static readonly System.DateTime GitCommitDate = new System.DateTime(638428148740000000L, System.DateTimeKind.Utc);
	/// <summary>"1.0.1754+f73c51c054"</summary>
	internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";
	/// <summary>"1.0.1754.63292"</summary>
	internal const string AssemblyFileVersion = "1.0.1754.63292";
	/// <summary>"false"</summary>
	internal const bool IsPrerelease = false;
	/// <summary>"false"</summary>
	internal const bool IsPublicRelease = false;
	/// <summary>"Release"</summary>
	internal const string AssemblyConfiguration = "Release";
	/// <summary>"Renvinia.Quality2Go.MobileApp"</summary>
	internal const string RootNamespace = "Renvinia.Quality2Go.MobileApp";
}
