using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Versioning;

/// <summary>
/// Provides programmatic access to the assembly and other state set by the
/// version.json file and its influence over the build.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
internal static class ThisAssembly
{
	/// <summary>
	/// The build configuration (e.g. debug, release) for the built assembly.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The version number for the assembly's file (e.g. 1.0.0.0).
	/// </summary>
	internal const string AssemblyFileVersion = "1.0.1754.63292";

	/// <summary>
	/// The informational version number of the assembly (e.g. 1.0.0-beta.1).
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";

	/// <summary>
	/// The simple name of the assembly (i.e. without any version, etc.).
	/// </summary>
	internal const string AssemblyName = "Renvinia.Quality2Go.Contracts.Profile";

	/// <summary>
	/// The title of the assembly.
	/// </summary>
	internal const string AssemblyTitle = "Renvinia.Quality2Go.Contracts.Profile";

	/// <summary>
	/// The version portion of the <see cref="AssemblyInformationalVersion"/>.
	/// </summary>
	internal const string AssemblyVersion = "1.0.0.0";

	/// <summary>
	/// The gitCommitId for the assembly.
	/// </summary>
	internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";

	/// <summary>
	/// The timestamp of the git HEAD commit.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(638428148740000000L, System.DateTimeKind.Utc);

	/// <summary>
	/// A value indicating whether the package is a pre-release version.
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// A value indicating whether the package is a public release.
	/// </summary>
	internal const bool IsPublicRelease = false;

	/// <summary>
	/// The default namespace for use within this assembly.
	/// </summary>
	internal const string RootNamespace = "Renvinia.Quality2Go.Contracts.Profile";
}
