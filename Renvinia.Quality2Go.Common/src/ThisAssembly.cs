using System;

/// <summary>
/// A class providing access to MSBuild properties used during the build.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
internal static class ThisAssembly
{
    /// <summary>The value of the MSBuild <c>Configuration</c> property at build time.</summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>The value of the MSBuild <c>AssemblyFileVersion</c> property at build time.</summary>
    internal const string AssemblyFileVersion = "1.0.1754.63292";

    /// <summary>The value of the MSBuild <c>AssemblyInformationalVersion</c> property at build time.</summary>
    internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";

    /// <summary>The value of the MSBuild <c>AssemblyName</c> property at build time.</summary>
    internal const string AssemblyName = "Renvinia.Quality2Go.Common";

    /// <summary>The value of the MSBuild <c>AssemblyTitle</c> property at build time.</summary>
    internal const string AssemblyTitle = "Renvinia.Quality2Go.Common";

    /// <summary>The value of the MSBuild <c>AssemblyVersion</c> property at build time.</summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>The value of the MSBuild <c>SourceRevisionId</c> property at build time.</summary>
    internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";

    /// <summary>The value of the MSBuild <c>GitCommitDate</c> property at build time.</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638428148740000000, DateTimeKind.Utc);

    /// <summary>The value of the MSBuild <c>IsPrerelease</c> property at build time.</summary>
    internal const bool IsPrerelease = false;

    /// <summary>The value of the MSBuild <c>IsPublicRelease</c> property at build time.</summary>
    internal const bool IsPublicRelease = false;

    /// <summary>The value of the MSBuild <c>RootNamespace</c> property at build time.</summary>
    internal const string RootNamespace = "Renvinia.Quality2Go.Common";
}
