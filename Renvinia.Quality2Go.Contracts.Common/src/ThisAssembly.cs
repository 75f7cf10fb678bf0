#pragma warning disable 1591

using System;


/// <summary>
/// Strongly-typed references to properties embedded into this assembly by the build task.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
[System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal static class ThisAssembly {
    
    /// <summary>
    /// Gets the Git commit ID of this build.
    /// </summary>
    internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";

    /// <summary>
    /// The `AssemblyVersion` as a string.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>
    /// Gets the AssemblyFileVersion of this assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.1754.63292";

    /// <summary>
    /// Gets the AssemblyInformationalVersion of this assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";

    /// <summary>
    /// Gets the simple name of this assembly.
    /// </summary>
    internal const string AssemblyName = "Renvinia.Quality2Go.Contracts.Common";

    /// <summary>
    /// Gets the title metadata of this assembly.
    /// </summary>
    internal const string AssemblyTitle = AssemblyName;

    /// <summary>
    /// Gets the AssemblyConfiguration of this assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    
    /// <summary>
    /// The value of the MSBuild `RootNamespace` property for this project.
    /// </summary>
    internal const string RootNamespace = "Renvinia.Quality2Go.Contracts.Common";

    /// <summary>
    /// Gets a value indicating whether the `$(PublicRelease)` MSBuild property is true.
    /// </summary>
    internal const bool IsPublicRelease = false;

    /// <summary>
    /// Gets the date of the Git commit for the snapshot this build is based on.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638428148740000000L, System.DateTimeKind.Utc);
    
    /// <summary>
    /// Gets a value indicating whether 'prerelease' semantic version.
    /// </summary>
    internal const bool IsPrerelease = false;
}
